/*
 * Runs the launcher window's setup once it has loaded. It initializes the launcher, subscribes to
 * manager and taskbar events, and loads optional background and logo images. It stops early if the
 * window starts closing during an image load. It then binds the launcher data, draws the items and
 * picks the start page. Last, it registers messenger actions, size and page-gesture handlers, asks
 * the Windows shell to undo Minimize All, and adds the meeting handlers.
 */
#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member
using DravoVo.Utils;
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;

namespace DravoVo
{
    public partial class LauncherWindow : BaseWindow
    {
        #region Class Declarations

        /// <summary>
        /// Holds a spot in a launcher container by page and index, plus a direction string, and
        /// formats all four into one line.
        /// </summary>
        private class ReleasePosition
        {
            public int Index { get; set; }
            public int Page { get; set; }
            public string Direction { get; set; }

            public LauncherContainerType Container { get; set; }

            public override string ToString()
            {
                return "Container: " + Container.ToString() + " Page:" + Page.ToString() + " Index: " + Index.ToString() + " Direction:" + Direction;
            }
        }

        #endregion

        #region Initialisation

        private async void LauncherWindow_Loaded(object sender, RoutedEventArgs e)
        {
            this.InitializeLauncher();

            ApplicationManager.Default.PropertyChanged += ApplicationManager_PropertyChanged;

            WindowsUtils.TaskBarStateChanged += TaskBarStateChanged;
            // Forces layout so MainGrid.RenderSize has real values for the image decoding below.
            this.UpdateLayout();

            string iconPath = FileUtils.GetAbsolutePath("{AppFolder}/homeback.png");

            // If the file is absent, the image's Source is left unchanged.
            if (File.Exists(iconPath))
            {
                this.BackImage.Source = await ImageUtils.GetBitmapImageFromUriAsync(new Uri(iconPath, UriKind.Absolute), this.MainGrid.RenderSize, CancellationToken.None, false, false);
            }

            // The window may have started closing during the await, so the rest of setup and its
            // event subscriptions are skipped.
            if (isClosing) return;

            iconPath = FileUtils.GetAbsolutePath("{AppFolder}/logo.png");

            if (File.Exists(iconPath))
            {
                this.LogoImage.Source = await ImageUtils.GetBitmapImageFromUriAsync(new Uri(iconPath, UriKind.Absolute), this.MainGrid.RenderSize, CancellationToken.None, false, false);
            }

            if (isClosing) return;

            this.DataContext = LauncherManager.Default;

            LauncherManager.Default.Items.CollectionChanged += ItemsCollectionChanged;

            this.DrawItems();

            // When the tutorial is shown but is not the home page, the launcher starts on page 1.
            if (ApplicationManager.Default.ShowTutorial && !ApplicationManager.Default.TutorialAsHomePage)
            {
                this.CurrentPage = 1;
            }

            Messenger.Default.RegisterAction(this, "LauncherShowApplications", new Action(ShowApplications));

            Messenger.Default.RegisterAction(this, "LauncherShowScreencasts", new Action(ShowScreencasts));

            Messenger.Default.RegisterAction(this, "AppUserEndMeeting", new Action(UserEndMeeting));

            this.CenterContainer.SizeChanged += CenterContainer_SizeChanged;

            this.RegisterPagesManipulations();

            // A failed shell COM call is swallowed, so AddCurrentMeetingHandlers still runs.
            try
            {
                Type oShell = Type.GetTypeFromProgID("Shell.Application");
                object oShellObject = Activator.CreateInstance(oShell);
                oShell.InvokeMember("UndoMinimizeAll", BindingFlags.InvokeMethod, null, oShellObject, null); // Display applications
            }
            catch { }

            this.AddCurrentMeetingHandlers();
        }

        #endregion
    }
}
