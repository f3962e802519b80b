/*
 * Reads typed settings from the application's appSettings; writing is not supported, and
 * TrySetValue always returns false.
 */
using System;
using System.Configuration;
using SOLRITRA.Core;
using SOLRITRA.Core.Common;

namespace SOLRITRA.LocalServer.Services
{
	public class SettingsService : ISettingsService, IDisposable
	{
		/// <inheritdoc />
		public void Dispose()
		{
		}

		/// <inheritdoc />
		public void Reset()
		{
		}

		/// <inheritdoc />
		public T TryGetValue<T>(string key, T defaultValue = default(T))
		{
			// A missing key, or a value that fails to convert, yields defaultValue, since any
			// exception here is swallowed.
			try
			{
				var value = ConfigurationManager.AppSettings[key];
				if (value != null)
				{
					var type = typeof(T);
					return (T)Converter.ChangeType(value, type, null);
				}
			}
			catch
			{
			}

			return defaultValue;
		}

		/// <inheritdoc />
		public bool TrySetValue<T>(string key, T value, bool encrypt = false)
		{
			return false;
		}
	}
}
