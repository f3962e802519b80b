/*
 * Extension helpers for cancellation and for running a task without awaiting it; TryCancel uses
 * IsDisposed to skip cancelling a disposed source.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace SOLRITRA.LocalServer.Extensions
{
    public static class Extensions
    {
		public static bool TryCancel(this CancellationTokenSource cts)
		{
			try
			{
				if (!cts.IsCancellationRequested)
				{
					// A disposed source is treated as already handled and reported as success.
					if (IsDisposed(cts))
						return true;
					cts.Cancel();
				}
				return true;
			}
			catch
			{
				return false;
			}
		}

		public static bool IsDisposed(this CancellationTokenSource cts)
		{
			if (cts == null)
				return true;
			// Reads a non-public instance property by reflection; when the runtime has none, the
			// source counts as not disposed.
			var property = cts.GetType().GetProperty("IsDisposed", BindingFlags.Instance | BindingFlags.NonPublic);
			if (property != null)
				return (bool) property.GetValue(cts);
			return false;
		}

		public static async void Forget(this Task task, bool throwExeption = true)
		{
			try
			{
				await task.ConfigureAwait(false);
			}
			catch (Exception)
			{
				if (throwExeption)
					throw;
			}
		}
	}
}
