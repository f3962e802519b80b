/*
 * Switches the current user's Windows policy restrictions on or off from the command line.
 * checkArguments reads a -m: mode into the static installKiosk flag and reports whether a usable
 * mode was given, and Main acts only when it was. Install writes six policy values of 1 under the
 * 64-bit view of the HKCU Policies\System and Policies\Explorer keys, creating System first if it
 * is absent. Remove deletes the same six values. Each write or delete goes through a helper that
 * swallows any exception, so one failing value doesn't stop the rest.
 */
using System;
using Microsoft.Win32;

namespace KioskMode {
	class Program {

		/// <summary>
		/// Defaults to false, and is only meaningful after checkArguments has returned true.
		/// </summary>
		static bool installKiosk;

		static void Main(string[] args) {
			// GetCommandLineArgs puts the executable path at index 0, so user arguments start at
			// index 1, which is why checkArguments treats a length under 2 as no arguments.
			if (checkArguments(Environment.GetCommandLineArgs())) {
				// Kiosk
				if (installKiosk) {
					RegistryKey keyHkcu64 = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
					// Only the System key is created when missing; if Explorer is absent, the two
					// writes to it fail inside SetValue and are skipped without notice.
					if (keyHkcu64.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\System", true) == null) {
						RegistryKey keyHKCU = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Policies", true);
						keyHKCU.CreateSubKey("System", true);
					}

					// An int value such as 1 is stored as a REG_DWORD.
					SetValue(keyHkcu64, "Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\System", "DisableLockWorkstation", 1);
					SetValue(keyHkcu64, "Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\System", "HideFastUserSwitching", 1);
					SetValue(keyHkcu64, "Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\System", "DisableChangePassword", 1);
					SetValue(keyHkcu64, "Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\System", "DisableTaskMgr", 1);
					SetValue(keyHkcu64, "Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\Explorer", "NoDesktop", 1);
					SetValue(keyHkcu64, "Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\Explorer", "NoLogoff", 1);
				}
				// Non - Kiosk
				else {
					RegistryKey keyHkcu64 = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
					// Deleting a value that isn't present throws, which DeleteValue swallows, so
					// removal can be run repeatedly.
					DeleteValue(keyHkcu64, "Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\System", "DisableLockWorkstation");
					DeleteValue(keyHkcu64, "Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\System", "HideFastUserSwitching");
					DeleteValue(keyHkcu64, "Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\System", "DisableChangePassword");
					DeleteValue(keyHkcu64, "Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\System", "DisableTaskMgr");
					DeleteValue(keyHkcu64, "Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\Explorer", "NoDesktop");
					DeleteValue(keyHkcu64, "Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\Explorer", "NoLogoff");
				}
			}
		}

		static bool checkArguments(string[] arguments) {
			bool returnValue = false;

			// No Arguments - Print Help Menu
			if (arguments.Length < 2) {
				// Only -m: is parsed by the loop below; -tn: and -tp: arguments are ignored.
				Console.WriteLine("KioskMode valid arguments: -m:[install || remove] -tn:[TaskName] -tp:[TaskPath]");
				return returnValue;
			}

			// Loop through all the arguments and determine what they mean
			for (int i = 0; i < arguments.Length; i++) {

				// Specify whether to enable or disable KioskMode
				if (arguments[i].StartsWith("-m:", StringComparison.OrdinalIgnoreCase)) {
					// A later -m: argument overrides an earlier one; for "-m:install -m:", the
					// empty second mode leaves returnValue false, so Main does nothing.
					string command = arguments[i].Substring(3).Trim();

					if (!string.IsNullOrWhiteSpace(command)) {
						// Case-insensitive substring match, so "install" or "reinstall" selects install;
						// "uninstall" or any other non-empty text, such as "remove", selects removal.
						installKiosk = command.IndexOf("install", StringComparison.OrdinalIgnoreCase) >= 0
							&& command.IndexOf("uninstall", StringComparison.OrdinalIgnoreCase) < 0;
						Console.WriteLine("KioskMode set to " + command);
						returnValue = true;
					} else {
						returnValue = false;
					}
				}
			}

			return returnValue;
		}
		
		static void SetValue(RegistryKey root, string path, string keyName, object value) {
			try {
				// OpenSubKey returns null for a missing key, and the exception from calling
				// SetValue on it is caught here.
				root
					.OpenSubKey(path, true)
					.SetValue(keyName, value);
			} catch {}
		}

		static void DeleteValue(RegistryKey root, string path, string keyName) {
			try {
				root
					.OpenSubKey(path, true)
					.DeleteValue(keyName);
			} catch { }
		}
	}
}
