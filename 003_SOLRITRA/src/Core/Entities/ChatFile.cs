/*
 * Plain data holder for a chat file: an identifier, a name, an integer length and free-form custom
 * data.
 */
using System;

namespace SOLRITRA.Core.Entities
{
    public class ChatFile
    {
        public Guid FileId
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }

        public int Lenght
        {
            get;
            set;
        }

        public string CustomData { get; set; }
    }
}
