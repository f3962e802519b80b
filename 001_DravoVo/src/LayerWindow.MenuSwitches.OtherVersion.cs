/*
 * Four toolbar handlers either open a popup centred above the pressed button in mainGrid
 * coordinates or open the file manager. Three of them wait 500 ms and check isClosing first. Three
 * disable hit testing on the button so it cannot be pressed again while its action is pending or
 * open. Each popup handler attaches a local IsVisibleChanged handler that removes itself the first
 * time the popup hides, so handlers do not pile up across openings.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DravoVo.Utils;

namespace DravoVo
{
	public partial class LayerWindow : BaseWindow
	{
		private async void enableAddSectionDistribute(object sender)
		{
			var item = sender as Button;
			var position = MathExtensions.Center(item.GetBounds(this.mainGrid));

			this.menuPages.ShowAtPoint(new Point(position.X, position.Y - ControlExtensions.ALIGN_STEP), PopupPosition.CenterTop);

			this.menuPages.IsVisibleChanged += visibilityChanged;
			// On hide, this handler clears the page list selection and shows the current page
			// preview again. It does not change the button's hit testing.
			void visibilityChanged(object sx, DependencyPropertyChangedEventArgs ex)
			{
				if (this.menuPages.IsVisible)
					return;

				this.listPages.SelectedIndex = -1;
				this.MakePreviewPageVisible(this.CurrentWhiteboardPageKey);
				this.menuPages.IsVisibleChanged -= visibilityChanged;
			}

		}

		private async void enableQrTool(object sender)
		{
			var item = sender as Button;

			try
			{
				item.IsHitTestVisible = false;
				await Task.Delay(500);

				if (this.isClosing)
					return;

				var position = MathExtensions.Center(item.GetBounds(this.mainGrid));

				this.menuQr.ShowAtPoint(new Point(position.X, position.Y - ControlExtensions.ALIGN_STEP), PopupPosition.CenterTop, offset: 0);

				this.menuQr.IsVisibleChanged += visibilityChanged;
				void visibilityChanged(object sx, DependencyPropertyChangedEventArgs ex)
				{
					if (this.menuQr.IsVisible)
						return;

					this.menuQr.IsVisibleChanged -= visibilityChanged;
					item.IsHitTestVisible = true;
				}

			}
			catch
			{
				item.IsHitTestVisible = true;
			}
		}

		private async void enableAddMenu(object sender)
		{
			var item = sender as Button;
			await Task.Delay(500);

			if (this.isClosing)
				return;

			// In this handler, hit testing is switched off only after the delay and the closing
			// check.
			item.IsHitTestVisible = false;

			var position = MathExtensions.Center(item.GetBounds(this.mainGrid));
			this.menuAdd.ShowAtPoint(new Point(position.X, position.Y - ControlExtensions.ALIGN_STEP), PopupPosition.CenterTop);

			this.menuAdd.IsVisibleChanged += visibilityChanged;
			void visibilityChanged(object sx, DependencyPropertyChangedEventArgs ex)
			{
				if (this.menuAdd.IsVisible)
					return;

				this.menuAdd.IsVisibleChanged -= visibilityChanged;
				item.IsHitTestVisible = true;
			}
		}

		private async void enableFileManager(object sender)
		{
			var button = sender as Button;
			try
			{
				button.IsHitTestVisible = false;
				await Task.Delay(500);

				if (this.isClosing)
					return;

				// The file manager is opened directly rather than through a popup, so no
				// visibility handler is attached here.
				this.OpenFileManager();
			}
			catch
			{
				button.IsHitTestVisible = true;
			}
		}
	}
}
