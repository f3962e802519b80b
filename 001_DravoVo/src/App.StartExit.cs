using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DravoVo.License;
using DravoVo.Properties;
using DravoVo.Utils;
namespace DravoVo
{
    public partial class App : Application, INotifyPropertyChanged
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CheckInRemagoMode()
        {
            string processName = Process.GetCurrentProcess().ProcessName;
            // Any process name other than "SMART", compared ignoring case, counts as partner mode;
            // a null name gives false.
            bool inRemagoMode = processName != null && !processName.Equals("SMART", StringComparison.OrdinalIgnoreCase);
            InRemagoMode = inRemagoMode;
            return InRemagoMode;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ResetLauncherProperty()
        {
            // The launcher counts as available only for license version types numbered 2 or
            // higher.
            IsLauncherAvailable = (int)LicenseTerms.Default.VersionType >= 2;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExitApplication()
        {
            // Each token source is cancelled before it is disposed, so listeners see cancellation
            // first.
            CancellationTokenSource cancellationTokenSource = screencastCTS;
            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.TryCancel();
            }
            CancellationTokenSource cancellationTokenSource2 = screencastCTS;
            if (cancellationTokenSource2 != null)
            {
                cancellationTokenSource2.Dispose();
            }
            CancellationTokenSource cancellationTokenSource3 = applicationCTS;
            if (cancellationTokenSource3 != null)
            {
                cancellationTokenSource3.TryCancel();
            }
            CancellationTokenSource cancellationTokenSource4 = applicationCTS;
            if (cancellationTokenSource4 != null)
            {
                cancellationTokenSource4.Dispose();
            }
            // Background work is cancelled before the helper process tree is ended and the network
            // drives are unmapped.
            Utils.Utils.EndProcessTree("USonic.exe");
            MapNetFolderWindow.RemoveAllMappedDrive();
            // Restoring shell visibility may throw; failures are swallowed so shutdown still runs.
            try
            {
                WindowsUtils.SetDesktopIconsVisibility(true);
                WindowsUtils.SetTaskbarVisibility(true, false);
            }
            catch
            {
            }
            try
            {
                // Fixed two-second pause before Shutdown, after the drives are unmapped and the
                // shell is restored; removing it changes how long those steps have before the
                // application ends.
                Thread.Sleep(2000);
            }
            catch
            {
            }
            try
            {
                base.Shutdown();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Register start application commands
        /// </summary>
        /// <param name="token">Token</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RegisterStartApplicationCommands(CancellationToken token)
        {
            Messenger.Default.RegisterAction(this, "JoinToMeeting", new Func<ServerConnection, bool, Action<ActionResult<Meeting>>, CancellationToken, bool, Task>(TryJoinToMeetingAsync));
            // The pipe's commands (App.PipeServer.cs), such as a second copy's connection.
            Messenger.Default.RegisterAction(this, "AppPipeCommand", new Action<string>(AppCLLCommand));
            // The launcher's tiles (LauncherItem.Run sends the tile's Command with its value and
            // parameter): each one does what its tile says.
            Messenger.Default.RegisterAction(this, "LauncherOpenProgram", new Action<string, string>(AppLaunch));
            Messenger.Default.RegisterAction(this, "LauncherOpenMetroProgram", new Action<string, string>(LaunchTile));
            Messenger.Default.RegisterAction(this, "LauncherDrawingWhiteboard", new Action(ActivateWhiteboard));
            Messenger.Default.RegisterAction(this, "LauncherShowStartMenu", new Action(() => PressEscape(null)));
            Messenger.Default.RegisterAction(this, "LauncherWindowSettingOpen", new Action(() => OpenSettings(null)));
            Messenger.Default.RegisterAction(this, "LauncherConnectToMeeting", new Action(() => OpenWindowAsync<ConnectToMeetingWindow>(null, System.Windows.Threading.DispatcherPriority.Input).Forget(true)));
            // Sharing the current meeting, asked for by the whiteboard and the menus.
            Messenger.Default.RegisterAction(this, "AppShareMeetingOpen", new Action(OpenMeetingShareWindow));
            // Ending the current meeting, asked for by the overlay's and the launcher's end buttons
            // (App.MeetingEnd.cs ShutDown).
            Messenger.Default.RegisterAction(this, "AppCloseCurrentMeeting", new Func<Task>(ShutDown));
#if OTHER_VERSION // another version's planned-meeting join, resting on a credential store that exists nowhere (README)
            Messenger.Default.RegisterAction(this, "AppJoinPlannedMeeting", new Func<PlannedMeeting, bool, Action<ActionResult<Meeting>>, CancellationToken, bool, Task>(delegate (PlannedMeeting pm, bool s, Action<ActionResult<Meeting>> oc, CancellationToken t, bool isPin)
            {
                List<ServerConnectionCredential> scr = ServerConnectionCredentialDAO.LoadServerConnectionCredential();
                // Only a meeting that is current or has oral-attendance data may be joined;
                // anything else falls through to the "too early" message and a failed result.
                bool flag = pm.IsCurrent || pm.HasDataForOralAttendance;
                if (flag)
                {
                    ServerConnection serverConnection = GetConnection(pm, scr);
                    bool flag2 = serverConnection == null;
                    if (flag2)
                    {
                        serverConnection = new ServerConnection(pm);
                        scr.Add(serverConnection.GetCredential());
                        XmlSerializeHelper.WriteLocalUserData<List<ServerConnectionCredential>>("ServerConnectionCredential.xml", "CurrentUser", scr);
                    }
                    // The caller's isPin argument is not passed on; this path always joins with
                    // false.
                    return TryJoinToMeetingAsync(serverConnection, s, oc, t, false);
                }
                Messenger.Default.SendWithInvoke(Properties.Resources.MsgPlanedMeeting_ModifyAfterCurrent, "AppShowMessage");
                Action<ActionResult<Meeting>> onComplete;
                bool flag3 = (onComplete = oc) != null;
                if (flag3)
                {
                    onComplete.InvokeIfNotCancel<Action<ActionResult<Meeting>>>(ActionResult<Meeting>.Fail(new ServerException("CanNotJoinPlannedMeetingCauseOfEarlierThanStartTime")));
                }
                // The rejection path completes synchronously; callers learn the outcome through
                // the onComplete callback, not the task.
                return Task.CompletedTask;
            }));
#endif
            // A planned meeting (a calendar booking, a shared meeting) joins through the join above,
            // with its server, meeting id and PINs.
            Messenger.Default.RegisterAction(this, "AppJoinPlannedMeeting", new Func<PlannedMeeting, bool, Action<ActionResult<Meeting>>, CancellationToken, bool, Task>((pm, s, oc, t, isPin) =>
                TryJoinToMeetingAsync(new ServerConnection { ServerUrl = pm.ServerUrl, MeetingId = pm.ShortId, PIN = pm.ClientPin, ModeratorPIN = pm.ModeratorPin }, s, oc, t, false)));
            // The voice commands and the screenshot messages that open windows (App.WindowCommands.cs).
            RegisterWindowCommands();
        }
    }
}
