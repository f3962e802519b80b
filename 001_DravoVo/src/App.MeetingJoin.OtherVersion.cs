using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;

using Artefact;
using Newtonsoft.Json;

using DravoVo.Utils;
using System.Windows.Automation;

namespace DravoVo
{
    public partial class App : Application, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// tries to close the main window of the given type by calling Close
        /// </summary>
        /// <typeparam name="T">The type of window to close. The first window matching this type is closed, if it passes the (optional) filter.</typeparam>
        /// <param name="filter">Optional filter function the window must pass. If not given, the first window matching T is closed.</param>
        /// <returns>true, if the window could be closed</returns>
        private async Task<bool> TryCloseWindow<T>( Func<Window, bool> filter, DispatcherPriority priority ) where T : Window
        {
            // The Windows collection belongs to the UI thread, so the lookup runs on the
            // dispatcher; the priority sets its order relative to other queued UI work.
            return await Current.Dispatcher.InvokeAsync( () =>
            {
                var result = false;
                // Only the first window of type T is considered. If it fails the filter, later
                // windows of the same type are not tried and the result is false.
                var window = (from Window win in Windows where win is T select (T)win).FirstOrDefault();
                if ( window != null && ( filter == null || filter( window ) ) )
                {
                    try
                    {
                        // An exception from Close is swallowed and reported only as a false
                        // result.
                        window.Close();
                        result = true;
                    }
                    catch ( Exception )
                    {
                    }
                }
                return result;
            }, priority );
        }

        /// <summary>
        /// checks whether a window of the given type is open
        /// </summary>
        /// <typeparam name="T">The type of window to look for.</typeparam>
        /// <returns>true, if a window of the given type is open</returns>
        private async Task<bool> IsWindowOpen<T>( DispatcherPriority priority ) where T : Window
        {
            return await Current.Dispatcher.InvokeAsync( () =>
            {
                var window = (from Window win in Windows where win is T select (T)win).FirstOrDefault();
                return window != null;
            }, priority );
        }

        #region connecting to meetings

        /// <summary>
        /// joins the planned meeting with cancel support and skipping in error cases
        /// </summary>
        /// <param name="plannedMeeting">to join</param>
        /// <param name="onComplete">called when the meeting has been joined. May be triggered in the UI thread.</param>
        /// <param name="cancelToken">to cancel the operation</param>
        public async Task ConnectToMeetingAsync( PlannedMeeting plannedMeeting, Action<ActionResult<Meeting>> onComplete, CancellationToken cancelToken, bool skipError = true, bool doNotOpenWhiteboard = false )
        {
            var serverConnection = new ServerConnection
            {
                ServerUrl = plannedMeeting.ServerUrl,
                MeetingId = plannedMeeting.ShortId,
            };
            // The moderator PIN wins over the client PIN; if both are null, the connection carries
            // a null PIN.
            var pin = plannedMeeting.ModeratorPin ?? plannedMeeting.ClientPin;
            serverConnection.PIN = pin;

            await TryJoinToMeetingAsync( serverConnection, skipError, onComplete, cancelToken, doNotOpenWhiteboard );
        }

        /// <summary>
        /// joins the meeting given by the server connection
        /// </summary>
        /// <param name="serverConnection">of the meeting to join</param>
        /// <param name="onComplete">called when the meeting has been joined. May be triggered in the UI thread.</param>
        /// <param name="cancelToken">to cancel the operation</param>
        public async Task ConnectToMeetingAsync( ServerConnection serverConnection, bool skipError, Action<ActionResult<Meeting>> onComplete, CancellationToken cancelToken, bool doNotOpenWhiteboard )
        {
            await TryJoinToMeetingAsync( serverConnection, skipError, onComplete, cancelToken, doNotOpenWhiteboard );
        }

        /// <summary>
        /// task method for waiting in background for meeting names being sent by other
        /// processes. these names are joined automatically.
        /// </summary>
        /// <returns>Task to wait for</returns>
        private async Task PipeServerListenerTask()
        {
            // Only one server instance is allowed under this name. Asynchronous mode lets
            // WaitForConnectionAsync be awaited and cancelled instead of blocking a thread.
            var pipeServer = new NamedPipeServerStream( "dravovo", PipeDirection.In, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous );
            var pipeReader = new StreamReader( pipeServer, Encoding.UTF8 );
            // used to stop the PipeServerListenerTask when it is waiting for a 
            // connection
            var tokenSource = new CancellationTokenSource(); 
            // Requests are not accepted until the main window exists, so a join always has a UI to
            // act on. The check repeats once per second.
            while ( MainWindow == null )
            {
                await Task.Delay(1000);
            }

            // Exiting is only checked between clients. A wait for a connection or a read in
            // progress is not interrupted by it.
            while ( !Exiting )
            {
                // we do not expect the pipe to disconnect, so we ignore the return value
                var connectTask = pipeServer.WaitForConnectionAsync( tokenSource.Token );
                bool breakInnerLoop = false;
                while ( !breakInnerLoop )
                {
                    // This loop leaves only once a client has actually connected. Waking every
                    // second keeps it from relying solely on connectTask completing.
                    await Task.WhenAny( connectTask, Task.Delay( 1000 ) );
                    if ( pipeServer.IsConnected ) break;
                }
                Logging.WriteLine( "Named pipe client connected" );

                bool keepConnected = true;
                while ( keepConnected && pipeServer.IsConnected && pipeReader != null )
                {
                    try
                    {
                        // ReadLineAsync yields null at the end of the stream, which means the
                        // client closed its end and ends this connection.
                        var readLineTask = Task.Run( () => { return pipeReader.ReadLineAsync(); } );
                        if ( readLineTask != null )
                        {
                            await readLineTask;

                            if ( !pipeServer.IsConnected ) break;

                            if ( readLineTask.Result != null )
                            {
                                // A message is "name?packed data", split at '?'. A message with no
                                // '?' is skipped. Only exactly two parts can lead to a join, but
                                // message[1] is unpacked whenever there are two or more.
                                var message = readLineTask.Result.Split( "?".ToCharArray() );
                                if ( message.Length >= 2 )
                                {
                                    var data = MessageData.Unpack( message[1] );

                                    Logging.WriteLine( "meetingId from pipe server = {0}", message[0] );
                                    Logging.WriteLine( $"UserInfo.ForceUserId={UserInfo.ForceUserId}, Serialized Data Id= {data.ForceUserId}" );
                                    // Requests are acted on only when the packed user id matches
                                    // the signed-in user; others are logged and dropped.
                                    if ( message.Length == 2 && UserManager.IsCurrentUser( data.ForceUserId ) )
                                    {
                                        Logging.WriteLine( "Starting autojoin..." );

                                        // The listed names are consumed without action and reading
                                        // continues. Any other name is taken as a meeting id, and
                                        // joining ends reading from this client.
                                        switch ( message[0] )
                                        {
                                            case "Laser":
                                            case "LaserSmall":
                                            case "Pen":
                                            case "LaserRed":
                                            case "LaserGreen":
                                            case "LaserBlue":
                                            case "LaserYellow":
                                            case "Device":
                                            case "DeviceSwitchInput":
                                            case "DeviceCameras":
                                            case "DeviceCaptureWindow":
                                            case "DeviceMIC":
                                            case "ColorPicker":
                                            case "DigiDesk":
                                            case "DigiDeskWhiteboard":
                                            case "DigiDeskWidescreen":
                                            case "FreeposeCamera":
                                            case "ScreenSharing":
                                            case "WhiteboardCamera":
                                            case "Strationplus":
                                            case "SketchnPoster":
                                            case "ScreenOverlay":
                                            case "NumberPicker":
                                                {
                                                    break;
                                                }
                                            default:
                                                {
                                                    breakInnerLoop = true;
                                                    keepConnected = false;
                                                    // Invoke returns once the async lambda reaches its
                                                    // first await, so the pipe loop does not wait for
                                                    // the join to finish. The rest of the join and the
                                                    // toolbar change run on the UI thread.
                                                    Dispatcher.Invoke( (Func<Task>)(async () =>
                                                    {
                                                        await ConnectToMeetingAsync( message[0] );
                                                        TeamMembersToolbar.IsVisible = true;
                                                    } ) );
                                                    break;
                                                }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                keepConnected = false;
                            }
                        }
                        else
                        {
                            keepConnected = false;
                        }
                    }
                    catch ( ObjectDisposedException e )
                    {
                        Logging.WriteLine( "ObjectDisposedException: {0}", e.Message );
                        breakInnerLoop = true;
                        keepConnected = false;
                    }
                    catch ( System.ArgumentNullException e )
                    {
                        // An ArgumentNullException leaves the read loop without setting
                        // breakInnerLoop, so the pipe is still disposed and recreated below.
                        Logging.WriteLine( "ObjectDisposedException: {0}", e.ToString() );
                        break;
                    }
                }
                Logging.WriteLine( "Disconnecting from Pipeserver." );
                try
                {
                    Logging.WriteLine( "Disposing m_PipeServer..." );
                    // Each client gets a fresh pipe instance. The old one is disposed so the name
                    // is free again before the new server stream is created.
                    pipeServer.Dispose();
                    Logging.WriteLine( "m_PipeServer disposed" );
                }
                catch ( ObjectDisposedException e )
                {
                    Logging.WriteLine( "ObjectDisposedException: {0}", e.Message );
                    breakInnerLoop = true;
                    keepConnected = false;
                }
                // The reader is recreated together with the stream because the old reader wraps
                // the disposed pipe.
                pipeServer = new NamedPipeServerStream( "dravovo",
                                   PipeDirection.In, 1,
                                   PipeTransmissionMode.Byte,
                                   PipeOptions.Asynchronous );
                pipeReader = new StreamReader( pipeServer, Encoding.UTF8 );
            } // while(!this.Exiting)
        }

        #endregion
    }
}
