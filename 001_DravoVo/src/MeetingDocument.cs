/*
 * Plain record of a shared meeting file: display name, owning user id, folder and file Guid.
 */
using System;
using System.Windows;
using Newtonsoft.Json;

namespace DravoVo
{
    public class MeetingDocument
    {
        public string Name { get; set; }
        public string UserUniqueId { get; set; }
        public string FolderName { get; set; }
        public Guid FileId { get; set; }
    }
}
