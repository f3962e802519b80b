/*
 * Represents a plain file entry, differing from its base item only by reporting ItemType.File.
 */
using System;
using System.Threading;

namespace DravoVo {
    public class FileManagerFile : FileManagerItem {
        public FileManagerFile(CancellationToken cancel)
        : base(cancel)
        {}

        public override ItemType Type => ItemType.File;
    }
}
