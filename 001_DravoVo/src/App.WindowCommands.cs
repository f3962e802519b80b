using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DravoVo.Utils;

namespace DravoVo
{
    public partial class App
    {
        /// <summary>
        /// The messages that open or close a window or act on the screen: the voice commands that
        /// VoiceManager sends under their command names, and the screenshot and print requests.
        /// </summary>
        private void RegisterWindowCommands()
        {
            Messenger.Default.RegisterAction(this, VoiceCommands.WindowTextNoteOpen, new Action(OpenNoteWindow));
            Messenger.Default.RegisterAction(this, VoiceCommands.WindowTextNoteClose, new Action(CloseNoteWindow));
            Messenger.Default.RegisterAction(this, VoiceCommands.WindowVoiceCommandsOpen, new Action(() => OpenVoiceCommands(null)));
            Messenger.Default.RegisterAction(this, VoiceCommands.DrawingWhiteboard, new Action(ActivateWhiteboard));
            Messenger.Default.RegisterAction(this, VoiceCommands.DrawingCloseWhiteboard, new Action(CloseWhiteboard));
            Messenger.Default.RegisterAction(this, VoiceCommands.OpenKeyboard, new Func<Task>(() => OnShowKeyboard(null)));
            // The launcher's Keyboard button sends the App's own name for it.
            Messenger.Default.RegisterAction(this, ApplicationCommands.KeyboardOpen, new Func<Task>(() => OnShowKeyboard(null)));
            Messenger.Default.RegisterAction(this, VoiceCommands.Clipping, new Action(OpenSnipping));
            Messenger.Default.RegisterAction(this, VoiceCommands.ApplicationExit, new Action(ExitApplication));
            Messenger.Default.RegisterAction(this, ApplicationCommands.ScreenCapture, new Func<Task>(StartScreenCaptureAsync));
            Messenger.Default.RegisterAction(this, ApplicationCommands.PrintScreen, new Func<Task>(StartPrintScreenAsync));
            // The voice module sends the same two requests under its own names.
            Messenger.Default.RegisterAction(this, VoiceCommands.ScreenCapture, new Func<Task>(StartScreenCaptureAsync));
            Messenger.Default.RegisterAction(this, VoiceCommands.Print, new Func<Task>(StartPrintScreenAsync));
            Messenger.Default.RegisterAction(this, VoiceCommands.WindowSettingOpen, new Action(() => OpenSettings(null)));
            Messenger.Default.RegisterAction(this, VoiceCommands.WindowDocumentsOpen, new Action(OpenDocumentWindow));
            Messenger.Default.RegisterAction(this, VoiceCommands.LauncherOpen, new Action(OpenLauncherWindow));
        }

#if OTHER_VERSION // another version's member, resting on ShowSingleWindow and window types that exist nowhere; nothing calls it (README)
        /// <summary>
        /// Only window types in singleWindowsType are shown; any other window passed in is silently
        /// ignored. Windows in alwaysActiveWindows are handed to ShowSingleWindow along with that
        /// list.
        /// </summary>
        private void OpenWindow(Window win)
        {
            var singleWindowsType = new[] {
                typeof(DocumentsWindow),
                typeof(VoiceCommandsWindow),
                typeof(TextNoteWindow),
                typeof(TutorialWindow),
                typeof(ContributorsAppWindow),
                typeof(CaptureWindow),
                typeof(RecapWindow),
                typeof(ConnectToMeetingWindow),
                typeof(EndMeetingWindow),
            };
            var alwaysActiveWindows = new[] {
                typeof(RoundMenuWindow),
                typeof(LateralMenuWindow),
                typeof(LoggerWindow),
            };
            if (!singleWindowsType.Contains(win.GetType()))
                return;

            // Invoke blocks the caller until the window has been shown on the UI thread.
            Application.Current.Dispatcher.Invoke(() => ShowSingleWindow(win, singleWindowsType, alwaysActiveWindows), DispatcherPriority.Send);
        }
#endif

        private void OpenSettings(System.Windows.Forms.MenuItem settingItem)
        {
            OpenWindowAsync<SettingWindow>(settingItem, DispatcherPriority.Input).Forget(true);
        }

        private void OpenVoiceCommands(System.Windows.Forms.MenuItem voiceCommandsItem)
        {
            OpenWindowAsync<VoiceCommandsWindow>(voiceCommandsItem, DispatcherPriority.Input).Forget(true);
        }

        private void OpenNoteWindow()
        {
            OpenWindowAsync<TextNoteWindow>(null, DispatcherPriority.Input).Forget(true);
        }

        private void CloseNoteWindow()
        {
            CloseWindowAsync<TextNoteWindow>(DispatcherPriority.Input, null).Forget(true);
        }

        private void OpenMeetingShareWindow()
        {
            OpenWindowAsync<ShareMeetingWindow>(null, DispatcherPriority.Input).Forget(true);
        }

        private void OpenDocumentWindow()
        {
            OpenWindowAsync<DocumentsWindow>(null, DispatcherPriority.Input).Forget(true);
        }

#if OTHER_VERSION // another version's member, resting on an OpenFileExplorer that exists nowhere; nothing calls it (README)
        private void OpenFileExplorerWindow(string filePath)
        {
            // InvokeAsync returns at once, without waiting for the explorer to open.
            Application.Current.Dispatcher.InvokeAsync(() => OpenFileExplorer(filePath), DispatcherPriority.Send);
        }
#endif

        private void OpenSnipping()
        {
            OpenWindowAsync<SnippingWindow>(null, DispatcherPriority.Input).Forget(true);
        }

        private void DeactivateWhiteboard()
        {
            // Runs at Normal priority, so it is queued behind pending Send-priority work such as
            // CloseWhiteboard.
            Application.Current.Dispatcher.InvokeAsync(() => { IsWhiteboardActive = false; }, DispatcherPriority.Normal);
        }

#if OTHER_VERSION // another version's members, resting on ApplyStateValue and ApplyDesktopMenu that exist nowhere; nothing calls them (README)
        private void ApplyState(bool value)
        {
            Application.Current.Dispatcher.InvokeAsync(() => ApplyStateValue(value), DispatcherPriority.Send);
        }

        private void ChangeDesktopMenu(DesktopMenuType value)
        {
            Application.Current.Dispatcher.InvokeAsync(() => ApplyDesktopMenu(value), DispatcherPriority.Send);
        }
#endif

        private void ActivateWhiteboard()
        {
            Application.Current.Dispatcher.InvokeAsync(() => { IsWhiteboardActive = true; }, DispatcherPriority.Send);
        }

        /// <summary>
        /// When the whiteboard is off, this turns it on instead of adding a page. A new page is
        /// only requested while it is already active.
        /// </summary>
        private void AddWhiteboardPage()
        {
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (IsWhiteboardActive)
                    Messenger.Default.Notify("AppNewPage");
                else
                    IsWhiteboardActive = true;
            }, DispatcherPriority.Send);
        }

        private void CloseWhiteboard()
        {
            Application.Current.Dispatcher.InvokeAsync(() => { IsWhiteboardActive = false; }, DispatcherPriority.Send);
        }

        private Task StartScreenCaptureAsync()
        {
            return TakeScreenshotAsync(true);
        }

        private Task StartPrintScreenAsync()
        {
            return ScreenshotToPrinterAsync();
        }

        private void OpenLauncherWindow()
        {
            OpenWindowAsync<LauncherWindow>(null, DispatcherPriority.Input).Forget(true);
        }

#if OTHER_VERSION // another version's member, resting on a CloseAllWindow over a window list, which exists nowhere (App.MeetingEnd.cs's takes one window and stays out); nothing calls it (README)
        /// <summary>
        /// Invoke is synchronous, so the windows have been closed by the time this returns. Windows
        /// in excludeWindows are left open.
        /// </summary>
        private void CloseWindows(List<Window> excludeWindows)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                CloseAllWindow(excludeWindows);
            }, DispatcherPriority.Send);
        }
#endif

#if OTHER_VERSION // another version's member: DrawingMode has no Off (not drawing is None); nothing calls it (README)
        /// <summary>
        /// Reacts only to ApplicationManager's DrawingMode changing to Off; every other module,
        /// property or mode is ignored.
        /// </summary>
        private void OnPropertyChangedEventForPointer(object module, string propertyName, object propertyValue)
        {
            if (module is ApplicationManager)
            {
                if (propertyName == nameof(ApplicationManager.DrawingMode))
                {
                    if ((DrawingMode)propertyValue != DrawingMode.Off)
                        return;
                    Application.Current.Dispatcher.InvokeAsync(() => { IsWhiteboardActive = false; }, DispatcherPriority.Send);
                }
            }
        }
#endif

        private void PressEscape(LauncherItem item)
        {
            // This runs synchronously, so the whiteboard is already off before the keystrokes are
            // sent.
            Application.Current.Dispatcher.Invoke(delegate
            {
                IsWhiteboardActive = false;
                return false;
            });
            // Presses Ctrl, then Esc, then releases both; flag 2 is the key-up event. Ctrl+Esc is
            // the standard Windows shortcut for opening the Start menu.
            SystemUtils.keybd_event(0x11, 0, 0, UIntPtr.Zero);
            SystemUtils.keybd_event(0x1B, 0, 0, UIntPtr.Zero);
            SystemUtils.keybd_event(0x11, 0, 2, UIntPtr.Zero);
            SystemUtils.keybd_event(0x1B, 0, 2, UIntPtr.Zero);
        }

        /// <summary>
        /// A null or empty value does nothing. The whiteboard is switched off synchronously before
        /// the tile is launched.
        /// </summary>
        private void LaunchTile(string value, string parameter)
        {
            try
            {
                if (!string.IsNullOrEmpty(value))
                {
                    Application.Current.Dispatcher.Invoke(delegate
                    {
                        IsWhiteboardActive = false;
                        return false;
                    });
                    MetroManager.Default.LaunchAppAsync(value, null).Forget(true);
                }
            }
            catch(Exception exception)
            {
                // Only exceptions thrown before the launch call returns are logged here. The
                // launch task itself is handed to Forget.
                ServiceLocator.Default.Resolve<ILogger>()?.Error(exception);
            }
        }

        /// <summary>
        /// A null or empty value does nothing. Otherwise the whiteboard is turned off and the
        /// process is started with parameter as its arguments.
        /// </summary>
        private void AppLaunch(string value, string parameter)
        {
            try
            {
                if (!string.IsNullOrEmpty(value))
                {
                    Application.Current.Dispatcher.Invoke(delegate
                    {
                        IsWhiteboardActive = false;
                        return false;
                    });
                    System.Diagnostics.Process.Start(value, parameter);
                }
            }
            catch(Exception exception)
            {
                // Errors from Process.Start, such as a missing file, are logged rather than
                // rethrown.
                ServiceLocator.Default.Resolve<ILogger>()?.Error(exception);
            }
        }
    }
}
