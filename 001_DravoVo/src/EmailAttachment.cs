/*
 * Pairs a file path with a separately supplied file name; both stay null unless set by the
 * two-argument constructor or the setters.
 */
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Win32;
using System.Net.Mail;
using System.Windows;
using System.Windows.Controls;

namespace DravoVo
{
    public class EmailAttachment
    {
        public string FilePath { get; set; }
        public string FileName { get; set; }

        public EmailAttachment() { }

        /// <summary>
        /// Stores both values as given, without checking them or deriving one from the other.
        /// </summary>
        public EmailAttachment(string filePath, string fileName)
        {
            FilePath = filePath;
            FileName = fileName;
        }
    }
}
