/*
 * Runs the application's startup and shutdown sequences. Startup loads the saved configuration,
 * creates the per-user data folders and starts three background managers one after another. It
 * then takes one of two paths: with saved settings it restores calendar, voice and window state,
 * and on a first run it shows language selection and an online update. Shutdown releases the
 * managers and, if a meeting is still open and its scheduled end is later than now, closes it at
 * the current time. It then either finalizes and mails the minutes or only records the adjusted
 * times.
 */
using Camera_NET;
using CefSharp;
using NLog;
using DravoVo.Utils;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Threading;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application, INotifyPropertyChanged
	{
		private async Task<bool> ApplicationStart()
		{
			// The logger is fetched here but not used in the rest of this method.
			Logger logger = VideoCaptureLogger.Default.Logger;

			// LanguageDictionary
			var langDict = LanguageDictionary.Default;

			// 起動前設定読み込み
			var config = await this.InitializeAsync(Config.CONFIG_NAME);

			// The AppName resource is read and written back unchanged, and the executable name is
			// built from it, e.g. an AppName of X gives X.exe.
			ApplicationManager.Default.ApplicationName = this.Resources["AppName"] as string;
			ApplicationManager.Default.ApplicationExeName = $"{ApplicationManager.Default.ApplicationName}.exe";
			this.Resources["AppName"] = ApplicationManager.Default.ApplicationName;

			var applicationName = this.Resources["AppName"] as string;
			var ocs = OwnerCustomizations.Default;

			// バージョンを設定
			ApplicationManager.Default.Version = ocs.AppVersion;

			// ログディレクトリを作成
			string thisWorkingFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			// Folders under the local application data directory are created only if they are
			// missing. Archives and Update paths are stored on the application manager for later
			// use.
			string localAppPath = Path.Combine(thisWorkingFolder, applicationName);

			if (!Directory.Exists(localAppPath))
			{ Directory.CreateDirectory(localAppPath); }

			string archivesFolder = $"{localAppPath}\\Archives";
			if (!Directory.Exists(archivesFolder))
			{ Directory.CreateDirectory(archivesFolder); }
			ApplicationManager.Default.ArchivesFolder = archivesFolder;

			string updateFolder = $"{localAppPath}\\Update";
			if (!Directory.Exists(updateFolder))
			{ Directory.CreateDirectory(updateFolder); }
			ApplicationManager.Default.UpdateFolderPath = updateFolder;

			// AirServer起動
			await AirServerManager.Default.InitializeAsync(localAppPath);
			// Each manager's InitializeAsync is awaited before its WaitStartup, and each manager
			// finishes starting before the next one begins.
			await AirServerManager.Default.WaitStartup();

			await MarkerManager.Default.InitializeAsync(localAppPath);
			await MarkerManager.Default.WaitStartup();

			await ServerMeetingManager.Default.InitializeAsync(localAppPath);
			await ServerMeetingManager.Default.WaitStartup();

			// 多言語化
			this.metro.Initialize();

			// 起動前設定
			VoiceCommandManager.Default.Enable = config.VoiceCommand.Enable;

			// With saved settings, the previous session's state is restored; without them, the run
			// is treated as a first run.
			if (config.HasData)
			{
				// カレンダー認証
				if (ApplicationManager.Default.HasSolritraAccount)
				{
					// Browser起動
					BrowserManager.Default.Initialize();
					BrowserManager.Default.ShowBrowser();
					// The calendar engine only starts when an account is present, and it starts
					// after the browser is shown.
					await CalendarEngine.Default.InitializeAsync();
					await CalendarEngine.Default.WaitStartup();
					CalendarEngineWatcher.Default.Start();
				}

				// 音声認識の初期化
				VoiceRecognizeManager.Default.Initialize();

				// A fixed one-second pause comes before the saved visibility of the two windows is
				// applied.
				await Task.Delay(1000);

				// Airの表示・非表示
				if (config.AirServer.State == false)
				{
					AirServerManager.Default.Hide();
				}

				// Markerの表示・非表示
				if (config.Marker.State == false)
				{
					MarkerManager.Default.Hide();
				}
			}
			else
			{
				var state = ApplicationStateManager.Default;
				// The settings-display state is set before the language window opens.
				state.State = ApplicationState.SettingDisplay;

				// 言語選択画面
				this.ToggleWindow<LanguageWindow>();

				// オンラインアップデート
				await OnlineUpdateManager.PerformUpdateAsync();
			}

			// サーバー通信の開始 
			ServerMeetingManager.Default.Connect(ApplicationManager.Default.ToolID);

			// No path returns false; failures come out as exceptions from the awaited calls.
			return true;
		}

		private void ApplicationExit()
		{

			// Pending uploads for the current meeting are cleared before the managers are closed
			// and disposed.
			NetworkExtensions.ClearUploadingFiles(ServerMeetingManager.Default.TemplateURL, ApplicationManager.Default.MeetingData.MeetingID);

			AirServerManager.Default.Close();
			BrowserManager.Default.Close();
			BrowserManager.Default.Dispose();
			MarkerManager.Default.Close();
			VideoCaptureManager.Default.Dispose();
			ThumbnailManager.Default.Dispose();
			VoiceRecognizeManager.Default.Dispose();
			CalendarEngineWatcher.Default.Dispose();
			UploadManager.Default.Dispose();
			if (ApplicationManager.Default.OpenStatus == "open")
			{
				string stationId;
				string strDevice;
				string strLocation;
				stationId = ApplicationManager.Default.SmartMeetingSheet.stationId;
				strDevice = ApplicationManager.Default.SmartMeetingSheet.targetBuilding;
				strLocation = ApplicationManager.Default.SmartMeetingSheet.targetRoom;
				string editComment = ApplicationManager.Default.SmartMeetingSheet.editComment;
				DateTime start = ApplicationManager.Default.SmartMeetingSheet.current_STime;
				DateTime end = ApplicationManager.Default.SmartMeetingSheet.current_ETime;

				DateTime current = DateTime.Now;

				// The meeting is only finalized when its scheduled end is still in the future. The
				// end is then replaced by the current time, so a meeting booked until 15:00 and
				// closed at 14:20 is recorded as ending at 14:20.
				if (end > current)
				{
					end = DateTime.Now;
					string toolId = ApplicationManager.Default.ToolID;
					ServerMeetingManager.Default.Disconnect(toolId);
					if (ApplicationManager.Default.MinuteResults)
					{
						MinuteModel response = CalendarEngine.Default.FixMinutes(stationId, strDevice, strLocation, editComment, start, end);
						if (response.Status)
						{
							// If the server cannot be reached, the method returns here and skips
							// every shutdown step below, including disposal of the tray icon.
							if (!NetworkExtensions.ConnectServer(ServerMeetingManager.Default.TemplateURL, 1000, 0))
							{
								return;
							}

							string mailAddress = EmailManager.Default.Address;

							if (!string.IsNullOrEmpty(mailAddress))
							{
								GlobalClassModel globalClassModel = ApplicationManager.Default.globalClassModel;

								globalClassModel.StationID = ApplicationManager.Default.SmartMeetingSheet.stationId;
								globalClassModel.DeviceName = ApplicationManager.Default.SmartMeetingSheet.targetBuilding;
								globalClassModel.RoomName = ApplicationManager.Default.SmartMeetingSheet.targetRoom;
								globalClassModel.MeetingTitle = ApplicationManager.Default.SmartMeetingSheet.meetingTitle;
								globalClassModel.MeetingID = ApplicationManager.Default.MeetingData.MeetingID;
								globalClassModel.UserID = ApplicationManager.Default.UserID;
								globalClassModel.delFlag = 99;

								// The greeting is Japanese only when the sheet's language is
								// exactly "ja"; any other value gets the English text.
								string strMessage = ApplicationManager.Default.SmartMeetingSheet.Language == "ja"
									? "SMART+の議事録を公開しました。"
									: "SMART+ minutes are now available.";

								StringBuilder sb = new StringBuilder();
								sb.AppendLine(strMessage);
								sb.AppendLine();
								// The mail body has three parts: the greeting, the auth code line
								// and the minutes URL. Each part is followed by a blank line.
								sb.AppendLine($"{Resources["LOC_MinutesMail_AuthCode"]} {globalClassModel.AuthCode}");
								sb.AppendLine();
								sb.AppendLine($"URL: {response.Result.fileDetailNoteLink}");
								sb.AppendLine();

								string stationLangCode = ApplicationManager.Default.SmartMeetingSheet.Language;
								// The station language code is looked up in applicationLangMap, so
								// a mapped value of en gives lang-en.
								string language = $"lang-{applicationLangMap[stationLangCode]}";
								var sendMinute = new SendMinuteManager();
								string result = sendMinute.SendMinutes("SMART_ALERT@notify.example", mailAddress, "SMART+", model.LOC_MailAutoMessage, false, "", language, sb.ToString());
							}
						}
					}
					else
					{
						// When minutes are not produced, only the adjusted start and end times are
						// written back.
						CalendarEngine.Default.FixedStartEndTime(stationId, strDevice, strLocation, editComment, start, end);
					}
				}
			}

			VoiceCommandManager.Default.Close();
			// The managers' processes are awaited before the restart flags are reset.
			ServerMeetingManager.Default.WaitForExit();
			MarkerManager.Default.WaitForExit();

			LanguageDictionary.ApplicationRestartedSoft = false;
			ApplicationManager.Default.Restart = true;
			// The icon is cleared before disposal so that it leaves the notification area.
			this.nIcon.Icon = null;
			this.nIcon.Dispose();
			this.nIcon = null;
		}


	}
}
