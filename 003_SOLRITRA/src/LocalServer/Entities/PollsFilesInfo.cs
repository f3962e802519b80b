/*
 * Maps the PollsFilesInfo table: metadata for a file tied to a poll, with its name, integer length
 * and type, tags, custom data and a creation date stored as a string.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SOLRITRA.LocalServer.Entities
{
    [Table("PollsFilesInfo")]
    public class PollsFilesInfo
    {
        [Key]
        public string FileId { get; set; }
        public string PollId { get; set; }
        public string Name { get; set; }
        public int Length { get; set; }
        public int FileType { get; set; }
        public string Tags { get; set; }
        public string CustomData { get; set; }
        public string CreationDate { get; set; }

        public virtual Poll Poll { get; set; }
    }
}
