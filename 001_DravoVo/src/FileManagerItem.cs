/*
 * Base class for items in a file manager view: it holds a name, path, tag and selectable flag, and
 * each setter raises a property-change notification when the value changes. The item also holds a
 * shell thumbnail that loads lazily. The first read of Icon returns a shared transparent
 * placeholder and starts RedrawIcon, which loads the thumbnail on a worker thread and assigns it
 * through the Icon setter, which also updates IconSize. The owner's token stops all drawing for
 * the item, and a per-draw token lets a newer draw or StopDrawIcon drop an older result.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.WindowsAPICodePack.Shell;
using DravoVo.Utils;

namespace DravoVo
{
	public abstract class FileManagerItem : ObservableObject
    {
        /// <summary>
        /// Owner-supplied token; once it is cancelled, RedrawIcon returns at once and any draw in
        /// flight is cancelled.
        /// </summary>
        protected CancellationToken liveToken;
        /// <summary>
        /// Source for the draw in flight; each RedrawIcon cancels and replaces it, so only the
        /// latest draw can assign Icon.
        /// </summary>
        protected CancellationTokenSource drawCTS;

        private object _Tag;
        private bool _Selectable = true;

        private string _Name;

        private string _FullPath;

        /// <summary>
        /// One placeholder shared by all items, shown until a real thumbnail arrives.
        /// </summary>
        private static BitmapSource emptyBitmap = ImageUtils.CreateEmtpyBitmapSource(256, 256, Colors.Transparent);
        private BitmapSource _Icon;
        /// <summary>
        /// Starts at the placeholder's size until an Icon assignment changes it.
        /// </summary>
        private Size _IconSize = new Size(256, 256);
        

        /// <summary>
        /// Part of the equality key built in GetHashCode.
        /// </summary>
        public abstract ItemType Type
        {
            get;
        }


        #region Prop
        public FileManagerItem(CancellationToken cancel)
        {
            liveToken = cancel;
        }

        public CancellationToken Token { get { return liveToken; } }

        public object Tag
        {
            get { return _Tag; }
            set
            {
                if (_Tag != value)
                {
                    _Tag = value;
                    OnPropertyChanged("Tag");
                }
            }
        }

        public bool Selectable
        {
            get { return _Selectable; }
            set
            {
                if (_Selectable != value)
                {
                    _Selectable = value;
                    OnPropertyChanged("Selectable");
                }
            }
        }

        public virtual string Name
        {
            get
            {
                return _Name;
            }
            set
            {
                if (_Name != value)
                {
                    _Name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        public string FullPath
        {
            get
            {
                return _FullPath;
            }
            set
            {
                if (_FullPath != value)
                {
                    _FullPath = value;
                    OnPropertyChanged("FullPath");
                }
            }
        }

        public BitmapSource Icon
        {
            get
            {
                // The placeholder goes into the field without a notification, so later reads
                // return it without starting another draw.
                if (_Icon == null)
                {
                    _Icon = emptyBitmap;

                    RedrawIcon();
                }
                return _Icon;
            }
            set
            {
                _Icon = value;
                // A null icon gives Size.Empty; otherwise the size is in pixels. The setter has no
                // change check, so it notifies on every assignment.
                _IconSize = value is null ? Size.Empty : new Size(value.PixelWidth, value.PixelHeight);
                OnPropertyChanged("IconSize");
                OnPropertyChanged("Icon");
            }
        }

        public Size IconSize
        {
            get
            {
                return _IconSize;
            }
        }

        /// <summary>
        /// Async void, so callers cannot await it, and failures are handled inside by retrying.
        /// </summary>
        public virtual async void RedrawIcon()
        {
            if (liveToken.IsCancellationRequested) return;

            drawCTS?.TryCancel();
            drawCTS?.Dispose();

            drawCTS = new CancellationTokenSource();

            var cancelToken = drawCTS.Token;

            // Cancelling the owner's token cancels the current draw source and releases it.
            liveToken.Register(() =>
            {
                drawCTS?.TryCancel();
                drawCTS?.Dispose();
                drawCTS = null;
            });

            try
            {
                BitmapSource icon = null;

                // A path that is empty, or that is neither a file nor a directory, leaves icon
                // null, and Icon keeps the placeholder.
                if (!string.IsNullOrEmpty(FullPath))
                {
                    if (File.Exists(FullPath))
                    {
                        icon = await Task.Run(() =>
                        {
                            if (cancelToken.IsCancellationRequested) return null;

                            using (ShellFile obj = ShellFile.FromFilePath(FullPath))
                            {
                                BitmapSource icon2 = (BitmapSource)obj.Thumbnail.LargeBitmapSource;

                                // A frozen bitmap can be read on threads other than the one that
                                // made it, so the UI can show this worker-thread result.
                                icon2.TryFreeze();

                                return icon2;
                            }
                        }, cancelToken);
                    }
                    else if (Directory.Exists(FullPath))
                    {
                        icon = await Task.Run(() =>
                        {
                            if (cancelToken.IsCancellationRequested) return null;

                            using (ShellObject obj = ShellObject.FromParsingName(FullPath))
                            {
                                BitmapSource icon2 = (BitmapSource)obj.Thumbnail.LargeBitmapSource;

                                icon2.TryFreeze();

                                return icon2;
                            }
                        }, cancelToken);
                    }
                }

                // A newer draw or StopDrawIcon may have cancelled this one during the await; its
                // result is then dropped instead of overwriting Icon.
                if (cancelToken.IsCancellationRequested) return;

                if (icon != null)
                {
                    Icon = icon;
                }
            }
            catch
            {
                // Any failure, such as the shell being unable to read the path, triggers a fresh
                // draw after 50 ms unless it was cancelled, with no limit on retries.
                if (!cancelToken.IsCancellationRequested)
                {
                    await Extensions.TryDelay(50, cancelToken);

                    if (!cancelToken.IsCancellationRequested)
                    {
                        RedrawIcon();
                    }
                }
            }
        }

        /// <summary>
        /// Cancels any draw in flight and clears Icon, so the next read of Icon shows the
        /// placeholder and starts loading again.
        /// </summary>
        public void StopDrawIcon()
        {
            drawCTS?.TryCancel();
            drawCTS?.Dispose();

            drawCTS = null;

            Icon = null;
        }
        #endregion Prop


        #region Overrides

        /// <summary>
        /// Two items count as equal when their (Type, Name, FullPath) hashes match.
        /// </summary>
        public override bool Equals(object obj)
        {
            if(obj is FileManagerItem == false)
            {
                return false;
            }

            return ((FileManagerItem)obj).GetHashCode() == GetHashCode();
        }

        public bool Equals(FileManagerItem obj)
        {
            if(obj is null)
            {
                return false;
            }

            return GetHashCode() == ((object)obj).GetHashCode();
        }

        public override int GetHashCode()
        {
            // Name is virtual, so a subclass override of it changes both hashing and equality.
            return (Type, Name, FullPath).GetHashCode();
        }
        #endregion Overrides


    }



}
