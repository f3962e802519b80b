using DravoVo.Utils;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DravoVo
{
	public partial class LayerWindow :
		BaseWindow
	{
		/// <summary>
		/// Chooses the ink page state for the current background and sets that state's background
		/// image from a file, a web result, or nothing.
		/// </summary>
		private async Task InitSelectedPage(object value)
		{
			string background = "Normal";

			if (IsWhiteboard)
			{
				// Each whiteboard page gets its own state key, so its background stays separate
				// from the normal page's and from other pages'.
				background = "White§" + CurrentWhiteboardPageKey;
			}

			var state = GetStateInkPage("ink" + background, true);
			Uri backgroundUri = null;

			// A null value clears the background.
			if (value == null)
			{
				await state.SetBackgroundImageAsync(backgroundUri);
			}
			else
			{
				// Other types leave the background as it was, but a whiteboard still receives the
				// notification with a null URI.
				switch (value.GetType().Name)
				{
					case "FileManagerFile":
						backgroundUri = Utils.Converter.ToUri((value as FileManagerFile).FullPath, null);
						await state.SetBackgroundImageAsync(backgroundUri);
						break;
					case "WebResult":
						backgroundUri = Utils.Converter.ToUri((value as WebResult).Link, null);
						// A web result's image is fetched as bytes rather than passed as a URI.
						await state.SetBackgroundImageAsync(
							ImageUtils.GetByteFromUri(backgroundUri, default(CancellationToken)), null);
						break;
				}
			}

			if (IsWhiteboard)
			{
				RedrawBackImage(state.BackgroundFileUrl);
				Messenger.Default.Notify("AppSetPageBackgroundFile", CurrentWhiteboardPageKey, backgroundUri);
			}
		}
	}
}
