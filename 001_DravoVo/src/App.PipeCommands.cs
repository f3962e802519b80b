using Newtonsoft.Json;
using DravoVo.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Interop;

namespace DravoVo
{
	public partial class App : Application, INotifyPropertyChanged
	{
		/// <summary>
		/// Cambia a el menu deseado.
		/// </summary>
		/// <param name="value">Si es menu o submenu.</param>
		public void SwitchMenu(DesktopMenuType value)
		{
			// Closing both menus covers an explicit None and the case where desktop menus are not
			// available, whatever menu type was asked for.
			if (value == DesktopMenuType.None || !IsDesktopMenuAvailable)
			{
				CloseWindowAsync<RoundMenuWindow>().Forget(true);
				CloseWindowAsync<LateralMenuWindow>().Forget(true);
			}
			else if (value == DesktopMenuType.RoundMenu)
			{
				// The lateral menu is closed before the round menu opens, so the two menus are not
				// both requested open by this call.
				CloseWindowAsync<LateralMenuWindow>().Forget(true);
				OpenWindowAsync<RoundMenuWindow>().Forget(true);
			}
			else
			{
				OpenWindowAsync<LateralMenuWindow>().Forget(true);
				CloseWindowAsync<RoundMenuWindow>().Forget(true);
			}
		}

		/// <summary>
		/// Procesa un comando desde la cll.
		/// </summary>
		/// <param name="command">El comando a procesar.</param>
		void AppCLLCommand(string command)
		{
			try
			{
				if (command.StartsWith("whiteboard:", StringComparison.OrdinalIgnoreCase))
				{
					// The prefix "whiteboard:" is 11 characters, so the value after it is read and
					// parsed, falling back to false.
					bool value = Converter.ToBoolean(command.Substring(11).Trim(), false);
					App.Current.IsWhiteboardActive = value;
				}
				else if (command.StartsWith("connectToServer:", StringComparison.OrdinalIgnoreCase))
				{
					// Tool windows are closed before the meeting is joined.
					Messenger.Default.Notify("AppCloseAllToolsWindow");
					// "connectToServer:" is 16 characters, and the rest is read as
					// ServerConnection JSON. Malformed JSON or any other exception is swallowed by
					// the empty catch, so the command is silently ignored.
					var serverConnection = JsonConvert.DeserializeObject<ServerConnection>(command.Substring(16).Trim());
					Messenger.Default.NotifyAsync("JoinToMeeting", serverConnection).Forget(false);
				}
				else if (command.StartsWith("addFileToWhiteboard:", StringComparison.OrdinalIgnoreCase))
				{
					// The path is not trimmed, unlike the other commands. A missing file means
					// nothing happens.
					string filePath = command.Substring(20);
					if (System.IO.File.Exists(filePath))
					{
						// While a meeting runs, the element is added only once the local client is
						// synchronized.
						if (ServerMeetingManager.Default.IsRunning)
						{
							ServerMeetingManager.Default.WhenLocalClientIsSyncronizedRunAction(() => 
							{
								Messenger.Default.Notify("AppWhiteboardAddElementFromPath", filePath, null);
							});
						}
						else
						{
							Messenger.Default.Notify("AppWhiteboardAddElementFromPath", filePath, null);
						}
					}
				}
			}
			catch
			{
			}
		}

#if OTHER_VERSION // resting on window types and lists that exist nowhere; nothing calls them (README)
		void CloseOutWindows(List<Window> excludeWindows = null)
		{
			var windows = Windows.Cast<Window>();
			foreach (var window in windows)
			{
				if (window.IsDesignTools()) continue;
				// These window types always stay open, along with design tools and any window in
				// excludeWindows.
				if (new Type[] { typeof(LayerWindow), typeof(RoundMenuWindow), typeof(LateralMenuWindow), typeof(LoggerWindow), typeof(LauncherWindow),typeof(MagoCastWindow) }.Contains(window.GetType())) continue;

				if (excludeWindows != null)
				{
					if (excludeWindows.Contains(window)) continue;
				}

				window.TryClose();
			}
		}

		void SwitchVisibilityWindow(Window sWin, bool isDialog)
		{
			if (singleWindowsType.Contains(sWin.GetType()))
			{
				if (sWin != null)
				{
					ControlExtensions.TryClose(sWin);
				}
			}
			if (isDialog && alwaysActiveWindows.Contains(sWin.GetType()))
			{
				SystemUtils.EnableWindow(new WindowInteropHelper(sWin).Handle, true);
			}
		}
#endif
	}
}
