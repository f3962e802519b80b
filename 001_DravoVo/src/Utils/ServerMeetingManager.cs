/*
 * Runs the bundled LocalServer.exe as a child process and publishes what it reports. Start removes
 * any leftover LocalServer.exe process tree and launches a fresh one with redirected streams. It
 * reads the client PIN, moderator PIN and meeting id from the server's stdout into Password,
 * AdminPassword and MeetingId. A non-empty moderator PIN marks the module started, and Start then
 * blocks until the process exits or the module token is cancelled. Messenger handlers start or
 * stop the module on version changes and drop all clients on a pipe command, and a resettable lazy
 * singleton supplies the shared instance.
 */
using Newtonsoft.Json;
using DravoVo.License;
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DravoVo.Utils
{
  public class ServerMeetingManager : StartableModuleBase
  {
    private string _password = null;
    private string _adminPassword = null;
    private string _meetingId = null;
    private string _defaultMeetingId = null;

    /// <summary>
    /// Of the four public properties, only DefaultMeetingId lacks JsonIgnore and is left to JSON
    /// serialization; the other three hold values read from the running server.
    /// </summary>
    [JsonIgnore]
    public string Password
    {
      get => _password;
      set
      {
        // Change notification is raised only when the value actually differs, so setting the same
        // PIN again raises no event.
        if (_password != value)
        {
          _password = value;
          OnPropertyChanged("Password");
        }
      }
    }

    [JsonIgnore]
    public string AdminPassword
    {
      get => _adminPassword;
      set
      {
        if (_adminPassword == value)
          return;

        _adminPassword = value;
        OnPropertyChanged("AdminPassword");
      }
    }

    [JsonIgnore]
    public string MeetingId
    {
      get => _meetingId;
      set
      {
        if (_meetingId == value)
          return;

        _meetingId = value;
        OnPropertyChanged("MeetingId");
      }
    }

    public string DefaultMeetingId
    {
      get => _defaultMeetingId;
      set
      {
        if (_defaultMeetingId == value)
          return;

        _defaultMeetingId = value;
        OnPropertyChanged("DefaultMeetingId");

        // The server receives DefaultMeetingId only as a launch argument (-MeetingShortId), so a
        // change made while the module runs takes effect only after a restart.
        SetRestartRequiredIfStarted();
      }
    }

    #region SINGLETONE DEFINITION

    private static readonly ResetLazy<ServerMeetingManager> defaultInstance = new ResetLazy<ServerMeetingManager>(() => new ServerMeetingManager(), LazyThreadSafetyMode.PublicationOnly, null);
    public static ServerMeetingManager Default => defaultInstance.Value;
    /// <summary>
    /// Resetting drops the current instance so the next Default access builds a new one; it does
    /// nothing if no instance was ever created.
    /// </summary>
    public static void Revitalize() { if (defaultInstance.IsValueCreated) defaultInstance.Reset(); }
    public static bool IsDefaultCreated() { return defaultInstance.IsValueCreated; }
    #endregion

    [JsonIgnore]
    public override bool IsAvailable
    {
      get
      {
        // Two conditions must hold: a version type of at least CONNECTED, and the server
        // executable present under the app folder.
        if (LicenseTerms.Default.VersionType < VersionType.CONNECTED)
          return false;

        string fileName = FileUtils.GetAbsolutePath("{AppFolder}/solritra/LocalServer.exe");
        return File.Exists(fileName);
      }
    }

    public ServerMeetingManager()
    {
      this.threadApartmentState = ApartmentState.MTA;
      this.threadPriority = ThreadPriority.BelowNormal;
      // AutoStart is checked by the version-change handler below before it starts the module.
      this.AutoStart = true;
      ActivateApplicationCommands();
    }

    ~ServerMeetingManager()
    {
      Messenger.Default.UnregisterAction(this);
    }

    private void ActivateApplicationCommands()
    {
      // On a version change the module is started if it is available, not running and set to
      // AutoStart, and stopped if it is unavailable. IsAvailable change is raised in every case.
      Messenger.Default.RegisterAction(this, "AppVersionChanged", new Action<VersionType>((VersionType versionType) =>
        {
          if (IsAvailable)
          {
            if (!IsRunning && AutoStart)
            {
              this.StartAsync().Forget();
            }
          }
          else
          {
            this.StopAsync().Forget();
          }

          OnPropertyChanged(nameof(IsAvailable));
        }));

      Messenger.Default.RegisterAction(this, "AppPipeCommand", new Action<string>((string command) =>
      {
        RunInContext(async () =>
        {
          if (string.Equals(command, "DisconnectAllClient", StringComparison.OrdinalIgnoreCase))
          {
            bool isRunning = this.IsRunning;
            bool isLocal = ApplicationManager.Default.CurrentMeeting.IsLocal;
            // The client stop is begun before the server stop is awaited, so both shutdowns run at
            // once. For a local meeting no client is stopped; the current meeting is cleared
            // instead.
            Task clientStopTask = isLocal ? Task.CompletedTask : ClientMeetingManager.Default.StopAsync();

            if (isRunning)
            {
              await this.StopAsync();
            }

            await clientStopTask;

            if (isLocal)
            {
              ApplicationManager.Default.CurrentMeeting = null;
            }

            // The server is restarted only if it was running when the command arrived, so a
            // stopped server stays stopped.
            if (isRunning)
            {
              this.StartAsync().Forget();
            }
          }
        });
      }));
    }

    protected override void Start(CancellationToken token, Observable<bool> moduleStarted)
    {
      if (token.IsCancellationRequested) return;

      var initGuid = Guid.NewGuid();
      var pinGuid = Guid.NewGuid();

      try
      {
        AddLogDataAsync(LanguageDictionary.Default.GetValue("LoggerStartInit"), LogType.None);

        // This test is stricter than IsAvailable's at-least test: any version other than CONNECTED
        // logs an error and ends Start without launching.
        if (LicenseTerms.Default.VersionType != VersionType.CONNECTED)
        {
          Thread.Sleep(500);
          AddLogDataAsync(LanguageDictionary.Default.GetValue("LoggerServerNotAvailable"), LogType.Error);
          processCancellationToken?.TryCancel();
          return;
        }

        // The local server is not started when an SOLRITRA account is present.
        if (ApplicationManager.Default.HasSolritraAccount)
        {
          Thread.Sleep(500);
          AddLogDataAsync(LanguageDictionary.Default.GetValue("LoggerNoRunMeetingServerWithSOLRITRAServer"), LogType.Error);
          processCancellationToken?.TryCancel();
          return;
        }

        AddLogDataAsync(LanguageDictionary.Default.GetValue("LoggerStarting"), LogType.Alert, initGuid);

        // processAre is released by process exit or by the cancellation callback registered after
        // a successful start. Start's final wait depends on it.
        var processAre = new AutoResetEvent(false);

        string password = null;
        string adminPassword = null;
        string meetingId = null;

        string version = FileUtils.GetVersion(FileUtils.GetAbsolutePath("{AppFolder}/solritra/LocalServer.exe"));
        // For example, a version of 1.2 becomes "( build 1.2 )" in the activation log line.
        if (!string.IsNullOrEmpty(version))
          version = "( build " + version + " )";

        moduleStarted.Register((val) =>
        {
          if (val)
          {
            // Once started, the "starting" entry logged under initGuid is blanked and the address
            // on port 8033 is logged.
            AddLogDataAsync("", LogType.None, initGuid);
            AddLogDataAsync(string.Format("{0}  {1}\nhttp://{2}:8033", LanguageDictionary.Default.GetValue("LoggerMeetingServerActivated"), version, NetworkUtils.GetLocalIp()), LogType.Info);
          }
        });

        Utils.EndProcessTree("LocalServer.exe");

        // initAre ends the startup wait when any of three things happens: the moderator PIN
        // arrives, the process exits, or the 8-second timeout fires through initCancelTokenSource.
        var initAre = new AutoResetEvent(false);
        var initCancelTokenSource = new CancellationTokenSource();
        initCancelTokenSource.Token.Register(() =>
        {
          initAre.Set();
        });
        initCancelTokenSource.CancelAfter(TimeSpan.FromSeconds(8));

        // Cancelling the module also cancels the timeout source, which releases the startup wait
        // early; the check after the wait then returns.
        token.Register(() =>
        {
          var ctds = initCancelTokenSource;
          if (ctds != null)
          {
            ctds.TryCancel();
          }

          var cts = initCancelTokenSource;
          if (cts != null)
          {
            cts.Dispose();
          }
        });

        string meetingShortId = null;
        RunInContext(() =>
        {
          meetingShortId = DefaultMeetingId;
        });

        var serverProcess = StartLocalServer(meetingShortId);
        serverProcess.OutputDataReceived += (sx, ex) => 
        {
          // Lines are matched by prefix, and the value is the trimmed RightToLast(":") part of the
          // line. Locals keep the values for logging, and the properties are set through
          // RunInContext.
          if (ex.Data != null && ex.Data.StartsWith("CLIENT PIN"))
          {
            password = ex.Data.RightToLast(":").Trim();
            RunInContext(() =>
            {
              Password = password;
            });
          }
          else if (ex.Data != null && ex.Data.StartsWith("MODERATOR PIN"))
          {
            adminPassword = ex.Data.RightToLast(":").Trim();
            RunInContext(() =>
            {
              AdminPassword = adminPassword;
            });

            // The moderator PIN decides success: an empty value leaves moduleStarted false, and
            // Start throws after the wait.
            moduleStarted.Value = !string.IsNullOrEmpty(adminPassword);
            initAre.Set();

            // The combined PIN log is written only if the client PIN line came first; meetingId is
            // whatever has been read so far and may be null. The format's ", " separators become
            // line breaks.
            if (!string.IsNullOrEmpty(password))
            {
              AddLogDataAsync(string.Format(
                LanguageDictionary.Default.GetValue("LoggerMeetingServerData"), meetingId, password, adminPassword)
                  .Replace(", ", Environment.NewLine), LogType.Info, pinGuid);
            }
          }
          else if (ex.Data != null && ex.Data.StartsWith("MEETING ID"))
          {
            meetingId = ex.Data.RightToLast(":").Trim();
            RunInContext(() =>
            {
              MeetingId = meetingId;
            });
          }
        };

        // Exited fires only with EnableRaisingEvents set. It releases both waits, so a server that
        // dies during startup does not hold Start for the full 8 seconds.
        serverProcess.EnableRaisingEvents = true;
        serverProcess.Exited += (sx, ex) =>
        {
          initAre.Set();
          processAre.Set();
        };
        initAre.WaitOne();

        if (token.IsCancellationRequested) return;
        if (!moduleStarted.Value)
        {
          throw new Exception(LanguageDictionary.Default.GetValue("LoggerErrorStartService"));
        }

        // This registration exists only after a successful start. It asks the server to quit with
        // EXIT, waits up to 2 seconds, ignores any error and releases processAre. The true
        // argument requests the captured synchronization context.
        token.Register(() =>
        {
          var proc = serverProcess;
          try
          {
            if (proc != null && !proc.HasExited)
            {
              proc.StandardInput.WriteLine("EXIT");
              proc.WaitForExit(2000);
            }
          }
          catch
          {
          }

          processAre.Set();

        }, true);

        processAre.WaitOne();
      }
      finally
      {
        // Every exit path, including the early returns, kills the process tree and blanks the
        // initGuid log entry.
        Utils.EndProcessTree("LocalServer.exe");

        AddLogDataAsync("", LogType.None, initGuid);
      }
    }

    /// <summary>
    /// Runs the action once the current meeting is of server type and is either synchronized or
    /// local. If the meeting is not yet of server type, only the next CurrentMeetingChanged event
    /// is inspected. That handler detaches itself, so a non-server meeting at that point means the
    /// action never runs.
    /// </summary>
    public void WhenLocalClientIsSyncronizedRunAction(Action action)
    {
      Action waitServerSync = () =>
      {
        var currentMeeting = ApplicationManager.Default.CurrentMeeting;
        if (currentMeeting.IsSynchronized || currentMeeting.IsLocal)
        {
          action?.Invoke();
          return;
        }

        EventHandler isSynchronizedChanged = null;
        isSynchronizedChanged = (s3, e3) =>
        {
          // The handler detaches before invoking, so each call runs the action at most once.
          currentMeeting.IsSynchronizedChanged -= isSynchronizedChanged;
          action?.Invoke();
        };
        currentMeeting.IsSynchronizedChanged += isSynchronizedChanged;
      };

      if (ApplicationManager.Default.CurrentMeeting.Type != MeetingType.Server)
      {
        EventHandler currentMeetingChanged = null;
        currentMeetingChanged = (s2, e2) =>
        {
          ApplicationManager.Default.CurrentMeetingChanged -= currentMeetingChanged;

          if (ApplicationManager.Default.CurrentMeeting.Type == MeetingType.Server)
          {
            waitServerSync?.Invoke();
          }
        };
        ApplicationManager.Default.CurrentMeetingChanged += currentMeetingChanged;

        return;
      }

      waitServerSync?.Invoke();
    }

    public Process StartLocalServer(string meetingShortId = null)
    {
      Utils.EndProcessTree("LocalServer.exe");

      string appPath = FileUtils.GetAbsolutePath("{AppFolder}/solritra/LocalServer.exe");
      if (!File.Exists(appPath))
      {
        throw new Exception(LanguageDictionary.Default.GetValue("LoggerErrorNotFound"));
      }

      try
      {
        var server = new Process
        {
          StartInfo =
          {
            FileName = appPath,
            CreateNoWindow = true,
          }
        };

        server.StartInfo.RedirectStandardInput = true;
        server.StartInfo.RedirectStandardOutput = true;
        // Redirecting standard streams requires UseShellExecute to be false.
        server.StartInfo.UseShellExecute = false;
        server.StartInfo.RedirectStandardError = true;

        // An AppName of My App gives -processName "My App"; an empty DefaultMeetingId omits the
        // -MeetingShortId part.
        var arguments = "-processName " + QuoteArgument(App.Current.OwnerCustomizations.AppName);
        if (!string.IsNullOrEmpty(meetingShortId))
        {
          arguments += " -MeetingShortId " + QuoteArgument(meetingShortId);
        }
        server.StartInfo.Arguments = arguments;

        server.Start();
        // Asynchronous reading must begin before OutputDataReceived is raised. stderr is
        // read asynchronously and its lines are discarded.
        server.BeginOutputReadLine();
        server.BeginErrorReadLine();

        return server;
      }
      catch (Exception)
      {
        // Any failure to launch is replaced by one localized message, and the original exception
        // is not attached.
        throw new Exception(LanguageDictionary.Default.GetValue("LoggerErrorStartFailed"));
      }
    }

    /// <summary>
    /// Quotes one argument so a parser that follows the usual Windows command-line rules reads it
    /// back unchanged. An empty value gives "", and a"b becomes "a\"b".
    /// </summary>
    private static string QuoteArgument(string value)
    {
      if (string.IsNullOrEmpty(value))
        return "\"\"";

      // Backslashes directly before a quote are doubled and the quote is escaped. In a\"b the run
      // \ becomes \\ followed by \", giving a\\\"b.
      value = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
      // Trailing backslashes are doubled so they do not escape the closing quote: C:\dir\ becomes
      // "C:\dir\\".
      value = Regex.Replace(value, @"(\\+)$", @"$1$1");
      return "\"" + value + "\"";
    }
  }
}
