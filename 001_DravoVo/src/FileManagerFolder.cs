/*
 * Represents a folder entry that knows its parent folder and keeps a breadcrumb-style FullName
 * built from the names along the parent chain. Setting Name or Parent recomputes FullName, and
 * FullName raises a change notification when it changes. FolderType chooses special icons in
 * RedrawIcon and feeds the hash when there is no FullPath.
 */
using System;
using System.Windows.Media.Imaging;
using System.Threading;

namespace DravoVo {
    public class FileManagerFolder : FileManagerItem {

        public FileManagerFolder(CancellationToken cancel)
        : base(cancel)
        {}

        /// <summary>
        /// The base name is assigned first so that the recompute reads the new name.
        /// </summary>
        public override string Name {
            get { return base.Name; }
            set {
                if (base.Name == value) return;
                base.Name = value;
                this.ReloadFullName();
            }
        }
        private FileManagerFolder _Parent;
        public FileManagerFolder Parent {
            get { return _Parent; }
            set {
                if(_Parent == value) {
                    return;
                }
                _Parent = value;
                this.OnPropertyChanged("Parent");
                // Runs after the field is assigned, since the walk in ReloadFullName starts from
                // this.Parent.
                this.ReloadFullName();
            }
        }
        /// <summary>
        /// Prepends each ancestor's name plus " &gt; ", nearest first. For example, folder "C"
        /// under "B" under root "A" gives "C", then "B &gt; C", then "A &gt; B &gt; C". A null own
        /// name starts the string as empty.
        /// </summary>
        private void ReloadFullName() {
            string folders = this.Name ?? string.Empty;
            FileManagerFolder p = this.Parent;
            while (p != null) {
                folders = folders.Insert(0, p.Name + " > ");
                p = p.Parent;
            }
            this.FullName = folders;
        }
        private string _FullName;

        public string FullName {
            get { return _FullName; }
            set {
                if (_FullName == value) return;
                _FullName = value;
                this.OnPropertyChanged("FullName");
            }
        }
        
        public override ItemType Type => ItemType.Folder;


        private FolderType _FolderType;
        public FolderType FolderType {
            get { return this._FolderType; }
            set {
                if(_FolderType != value) {
                    _FolderType = value;
                    this.OnPropertyChanged("FolderType");
                }
            }

        }

        /// <summary>
        /// Email and ADDrive folders load a packaged image and return early; every other type uses
        /// the base icon.
        /// </summary>
        public override void RedrawIcon() {
            FolderType folderTYpe = this.FolderType;
            if (folderTYpe == FolderType.Email) {
                this.Icon = BitmapFrame.Create(new Uri("pack://application:,,,/DravoVo;component/Images/email-icon.png"));
                return;
            }
            else if (folderTYpe == FolderType.ADDrive) {
                this.Icon = BitmapFrame.Create(new Uri("pack://application:,,,/DravoVo;component/Images/OneDrive-logo.png"));
                return;
            }
            base.RedrawIcon();
        }

        /// <summary>
        /// With a path, type and FullPath decide the hash; otherwise folders of the same type,
        /// FolderType and Name hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            if(!string.IsNullOrEmpty(this.FullPath)) {
                return (this.Type, this.FullPath).GetHashCode();
            }else {
                return (this.Type, this.FolderType, this.Name).GetHashCode();
            }
        }

    }
}
