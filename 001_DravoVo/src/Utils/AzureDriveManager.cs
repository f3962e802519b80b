/*
 * Models drive, folder, file and Teams entries from Microsoft Graph JSON as subclasses of one
 * abstract item, deserialized with Newtonsoft.Json. Each subclass fixes its Type and, where
 * needed, maps Name or WebUrl to a different JSON property.
 */
using System;

namespace DravoVo.Utils
{
    public class ADManagerDrive : ADManagerItem
    {
        public override string Name { get; set; }

        public override string WebUrl { get; set; }

        /// <summary>
        /// Type is get-only, so deserialization never sets it; each subclass returns its own fixed
        /// kind.
        /// </summary>
        public override ADItemType Type => ADItemType.Drive;
    }

    public class ADManagerFolder : ADManagerItem
    {
        public override string Name { get; set; }

        public override string WebUrl { get; set; }

        public override ADItemType Type => ADItemType.Folder;
    }

    public class ADManagerFile : ADManagerItem
    {
        public override string Name { get; set; }

        /// <summary>
        /// For files, WebUrl is read from the download URL annotation instead of a webUrl property.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "@microsoft.graph.downloadUrl")]
        public override string WebUrl { get; set; }

        public override ADItemType Type => ADItemType.File;
    }

    public class ADManagerTeams : ADManagerItem
    {
        /// <summary>
        /// Teams supply their name as displayName, so it is mapped onto Name here.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "displayName")]
        public override string Name { get; set; }

        public override string WebUrl { get; set; }

        public override ADItemType Type => ADItemType.Teams;
    }

    public abstract class ADManagerItem
    {
        public string DriveId { get; set; }
        /// <summary>
        /// Parent links an item to its container, letting items form a tree.
        /// </summary>
        public ADManagerItem Parent { get; set; }
        public string FullName { get; set; }
        public string Id { get; set; }
        public System.Windows.Media.Imaging.BitmapSource Icon { get; set; }
        public abstract string Name { get; set; }
        public abstract string WebUrl { get; set; }
        public abstract ADItemType Type { get; }
    }
}
