/*
 * Describes a meeting file by id, name, associated user unique id and length.
 */
using Newtonsoft.Json;
using System;

namespace SOLRITRA.Core.Entities
{
    public class MeetingFileInfo
    {
        public Guid FileId { get; set; }
        public string Name { get; set; }
        public string UserUniqueId { get; set; }
        public int Lenght { get; set; }
    }
}
