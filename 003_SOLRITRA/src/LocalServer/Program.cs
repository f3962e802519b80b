/*
 * Hosts a local meeting server as a console program: it reads switches from the command line,
 * configures a shared LocalService, starts an OWIN web app on the chosen port, and then takes
 * console commands until EXIT. Command-line arguments are scanned twice. The first pass only picks
 * up the port, because the firewall and URL setup need it before anything else runs. The second
 * pass runs after the services are registered and fills in the meeting settings on the same
 * LocalService instance that the service locator hands out for authentication and token
 * validation. When a hub node URL is given, the values in its query string override the matching
 * switches.
 */
using Microsoft.Owin.Hosting;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Extensions;
using SOLRITRA.Core.Hubs;
using SOLRITRA.LocalServer.Services;
using System;
using System.Collections.Specialized;
using System.Web;

namespace SOLRITRA.LocalServer
{
    class Program
    {
        /// <summary>
        /// Takes no input from the args parameter. Each switch is read by name and paired with the
        /// argument that follows it, so a switch given as the last argument is never seen. Any
        /// exception thrown during setup or in the command loop is caught here and ends the
        /// program.
        /// </summary>
        internal static void Main(string[] args)
        {
            // Declared outside the try block so that the finally block can stop the discovery
            // server if it was started.
            AutoDiscoveryServer discoveryServer = null;
            try
            {
                LocalService localService;
                int port = 8033;
                // The array returned here includes the executable path at index 0. The scan below
                // also checks that entry against the switch names.
                string[] commandLineArgs = Environment.GetCommandLineArgs();
                int i;
                //----------------------------------------
                if (commandLineArgs != null && commandLineArgs.Length > 1)
                {
                    i = 0;
                    // Stops at Length - 2 so that i + 1 always indexes a value. For example, with
                    // 5 entries, i runs from 0 to 3.
                    while (i <= commandLineArgs.Length - 2)
                    {
                        if (string.Equals(commandLineArgs[i], "-Port", StringComparison.OrdinalIgnoreCase))
                            port = Converter.ToInteger(commandLineArgs[i + 1].Trim(), 8033, null);

                        ++i;
                    }
                }

                if (SystemUtils.IsAdministrator())
                {
                    Console.WriteLine("Open firewall port");
                    SystemUtils.TryOpenTcpFirewallPort(port);
                    Console.WriteLine("Reserve URL");
                    SystemUtils.TryReserveURL($"http://*:{port}/");
                }

                // Loads both assemblies into the current AppDomain by full name before
                // WebApp.Start looks up the Startup type.
                AppDomain.CurrentDomain.Load(typeof(Startup).Assembly.FullName);
                AppDomain.CurrentDomain.Load(typeof(Program).Assembly.FullName);

                //----------------------------------------
                Console.WriteLine("Initialize services");
                ServiceLocator.Default.Register<Core.IBalanceMeetingService>(typeof(BalanceMeetingService));
                ServiceLocator.Default.Register<Core.IMeetingFileServer>(typeof(Core.Services.FileServerFolder));
                ServiceLocator.Default.Register<Core.IPollFileServer>(typeof(Core.Services.FileServerFolder));
                ServiceLocator.Default.Register<Core.IMeetingTrackerService>(typeof(MeetingTrackerService));
                ServiceLocator.Default.Register<Core.ISettingsService>(typeof(SettingsService));
                ServiceLocator.Default.Register<Core.IMeetingChatService>(typeof(MeetingChatService));
                ServiceLocator.Default.Register<Core.IMeetingService>(typeof(MeetingService));
                ServiceLocator.Default.Register<Core.ITelemetryService>(typeof(TelemetryService));
                ServiceLocator.Default.Register<Core.IMeetingFileServerInfo>(typeof(MeetingFileServerInfoService));
                ServiceLocator.Default.Register<Core.IMeetingPollService>(typeof(MeetingPollService));
                ServiceLocator.Default.Register<Core.IPollFileServerInfo>(typeof(PollFileServerInfoService));
                ServiceLocator.Default.Register<Core.IFileServer>(typeof(FileServerFolder));
                ServiceLocator.Default.Register<Core.ISubscriptionManager>(typeof(SubscriptionManager));
                // Registered as an instance rather than a type, like the LocalService
                // registrations below.
                ServiceLocator.Default.Register<Core.ISiteLogger>(new NSiteLogger("SolritraLog"));
                // One LocalService instance is shared by both auth registrations and by the
                // argument parsing and console commands that follow. Pin changes made later are
                // therefore made on that same registered instance.
                localService = LocalService.Default;
                ServiceLocator.Default.Register<Core.IMeetingAuthManager>(localService);
                ServiceLocator.Default.Register<Core.IMeetingTokenValidator>(localService);
                ServiceLocator.Default.Resolve<Core.ISiteLogger>();

                //----------------------------------------
                Uri meetingNodeUri = null;
                string moderatorPin, clientPin;
                if (commandLineArgs != null && commandLineArgs.Length > 1)
                {
                    i = 0;
                    while (i <= commandLineArgs.Length - 2)
                    {
                        if (string.Equals(commandLineArgs[i], "-ClientPin", StringComparison.OrdinalIgnoreCase))
                        {
                            // Blank values are ignored, so any pin already on localService stays
                            // in place.
                            if (!string.IsNullOrWhiteSpace(clientPin = commandLineArgs[i + 1].Trim()))
                                localService.ClientPin = clientPin;
                        }
                        else
                        if (string.Equals(commandLineArgs[i], "-ModeratorPin", StringComparison.OrdinalIgnoreCase))
                        {
                            if (!string.IsNullOrWhiteSpace(moderatorPin = commandLineArgs[i + 1].Trim()))
                                localService.ModeratorPin = moderatorPin;
                        }
                        else
                        if (string.Equals(commandLineArgs[i], "-MeetingShortId", StringComparison.OrdinalIgnoreCase))
                        {
                            string meetingShortId = commandLineArgs[i + 1].Trim();
                            if (!string.IsNullOrWhiteSpace(meetingShortId))
                                localService.MeetingShortId = meetingShortId;
                        }
                        else
                        if (string.Equals(commandLineArgs[i], "-MeetingId", StringComparison.OrdinalIgnoreCase))
                        {
                            // A value that does not parse becomes Guid.Empty and is then skipped,
                            // leaving MeetingId unchanged.
                            Guid id = Converter.ToGuid(commandLineArgs[i + 1].Trim(), Guid.Empty);
                            if (!Converter.IsEmpty(id))
                                localService.MeetingId = id;
                        }
                        else
                        if (string.Equals(commandLineArgs[i], "-HubNodeUrl", StringComparison.OrdinalIgnoreCase))
                        {
                            string hubNodeUrl = commandLineArgs[i + 1].Trim();
                            if (!string.IsNullOrEmpty(hubNodeUrl))
                                meetingNodeUri = Converter.ToUri(hubNodeUrl, null);
                        }
                        else
                        if (string.Equals(commandLineArgs[i], "-MaxUsers", StringComparison.OrdinalIgnoreCase))
                            localService.MaxUsers = Converter.ToInteger(commandLineArgs[i + 1].Trim(), 2, null);
                        else
                        if (string.Equals(commandLineArgs[i], "-AutoDiscover", StringComparison.OrdinalIgnoreCase))
                            localService.AutoDiscover = Converter.ToBoolean(commandLineArgs[i + 1].Trim(), false);
                        else
                        if (string.Equals(commandLineArgs[i], "-UseAlphanumericPin", StringComparison.OrdinalIgnoreCase))
                            localService.UseAlphanumericPin = Converter.ToBoolean(commandLineArgs[i + 1].Trim(), false);
                        else
                        if (string.Equals(commandLineArgs[i], "-ChatEnabled", StringComparison.OrdinalIgnoreCase))
                            localService.ChatEnabled = Converter.ToBoolean(commandLineArgs[i + 1].Trim(), false);

                        ++i;
                    }
                }

                if (meetingNodeUri != null)
                {
                    string meetingNodeBaseUrl = meetingNodeUri.AbsoluteUri.Replace(meetingNodeUri.Query, string.Empty);
                    NameValueCollection query = HttpUtility.ParseQueryString(meetingNodeUri.Query);
                    // All three query keys must be present. Missing ones make the program print a
                    // message and exit instead of starting.
                    if (query["MeetingId"] != null && query["ModeratorPin"] != null && query["ClientPin"] != null)
                    {
                        HubNodeManager hostNode = new HubNodeManager(meetingNodeBaseUrl, query["MeetingId"], query["ModeratorPin"]);
                        ServiceLocator.Default.Register<Core.HubsNode.IHubNodeManager>(hostNode);
                        // These query values overwrite any -MeetingShortId, -ModeratorPin or
                        // -ClientPin switches parsed above.
                        localService.MeetingShortId = query["MeetingId"];
                        localService.ModeratorPin = query["ModeratorPin"];
                        localService.ClientPin = query["ClientPin"];
                    }
                    else
                    {
                        Console.WriteLine("This server was started as a Node of other SOLRITRA Server, but MeetingId or Pin is missing");
                        Console.WriteLine("Press any key to stop local server...");
                        // Waits for a line of input (Enter) before exiting, so the message stays
                        // visible.
                        Console.ReadLine();
                        Environment.Exit(0);
                    }
                } 

                //----------------------------------------
                Console.WriteLine("Server starting");

                // Disposing the returned object at the end of this block stops the web server.
                // Leaving the command loop with EXIT therefore shuts hosting down.
                using (WebApp.Start<Startup>($"http://*:{port}"))
                {
                    Console.WriteLine($"Server {System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString()} started at port {port}");
                    Console.WriteLine($"ID: {localService.MeetingId}");
                    Console.WriteLine($"MEETING ID: {localService.MeetingShortId}");
                    Console.WriteLine($"CLIENT PIN: {localService.ClientPin}");
                    Console.WriteLine($"MODERATOR PIN: {localService.ModeratorPin}");

                    // The handler is attached only after the server has started. It reprints the
                    // meeting details whenever localService raises Initialized from here on.
                    localService.Initialized += (sx, ex) =>
                    {
                        Console.WriteLine($"ID: {localService.MeetingId}");
                        Console.WriteLine($"MEETING ID: {localService.MeetingShortId}");
                        Console.WriteLine($"CLIENT PIN: {localService.ClientPin}");
                        Console.WriteLine($"MODERATOR PIN: {localService.ModeratorPin}");
                    };

                    if (localService.AutoDiscover)
                    {
                        discoveryServer = new AutoDiscoveryServer();
                        // Started without awaiting. Forget is passed null, and the loop below
                        // continues at once.
                        discoveryServer.TryStart().Forget(null);
                        Console.WriteLine("AutoDiscover service started");
                    }

                    Console.WriteLine("All services started");
                    Console.WriteLine("Press ? for command list");

                    for (; ;)
                    {
                        string cmd;
                        // Blank lines are skipped. ReadLine returns null once input has ended, for
                        // example when stdin is closed or redirected. The thread then sleeps
                        // forever, so the server keeps running with no console control.
                        while (string.IsNullOrWhiteSpace(cmd = Console.ReadLine()))
                            if (cmd == null)
                                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
                        // Commands are trimmed and compared case-insensitively. Unrecognized input
                        // is ignored without any message.
                        cmd = cmd.Trim();
                        if (string.Equals(cmd, "EXIT", StringComparison.OrdinalIgnoreCase))
                        {
                            // Removes the meeting through the hub before the loop breaks and the
                            // web app is disposed.
                            MeetingHub.DeleteMeeting(localService.MeetingId);
                            discoveryServer?.Stop();
                            break;
                        }
                        else
                        if (string.Equals(cmd, "DISCONNECTALL", StringComparison.OrdinalIgnoreCase))
                        {
                            MeetingHub.DisconnectAllUsersFromMeeting(localService.MeetingId);
                        }
                        else
                        if (string.Equals(cmd, "?", StringComparison.OrdinalIgnoreCase))
                        {
                            Console.WriteLine("DISCONNECTALL -> Closes all connections");
                            Console.WriteLine("CLIENTPIN meetingPin -> Set new Pin");
                            Console.WriteLine("EXIT -> Closes all connections and stops the program");
                        }
                        else
                        if (cmd.StartsWith("CLIENTPIN", StringComparison.OrdinalIgnoreCase))
                        {
                            // Math.Min keeps Substring in range when the command is shorter than
                            // the prefix. For example, "clientpin 4321" gives "4321", while a bare
                            // "CLIENTPIN" gives an empty string and leaves the pin unchanged.
                            string newClientPin = cmd.Substring(Math.Min("CLIENTPIN ".Length, cmd.Length)).Trim();
                            if (!string.IsNullOrEmpty(newClientPin))
                            {
                                localService.ClientPin = newClientPin;
                                Console.WriteLine($"CLIENT PIN changed to: {newClientPin}");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is written to standard error, without a trailing
                // newline. The program then runs the finally block and returns from Main.
                System.Console.Error.Write($"ERROR: {ex.Message}");
            }
            finally
            {
                // Runs after both a normal EXIT and an error. The null check covers runs where
                // auto-discovery was never enabled.
                discoveryServer?.Stop();
            }

        }
    }
}
