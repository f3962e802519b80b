/*
 * Types for browsable directory items: a kind enum covering drives, folders, files and teams, and
 * an item class that raises property change notifications.
 */
namespace DravoVo.Utils
{
using System.Windows;
using System.ComponentModel;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Security;

public enum ADItemType { Drive, Folder, File, Teams };

public class ADItem : INotifyPropertyChanged
    {
    public event PropertyChangedEventHandler PropertyChanged;
}
}
