/*
 * The LayerWindow constructor builds the window from its XAML, and a menu-filter handler opens the
 * pages popup above a pressed button after a half-second pause. The handler locks the button
 * during the wait and sets the page list's selection. A local visibility handler clears that
 * selection, restores the page preview and re-enables the button once the popup hides.
 */
using System;
using System.Windows;
using System.Threading.Tasks;
using DravoVo.Utils;
using static DravoVo.DataController;
using Clipboard = System.Windows.Clipboard;
using static DravoVo.WebAPIController;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using DirectShowLib;
using Microsoft.Exchange.WebServices.Data;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.Identity.Client;
using System.Drawing.Printing;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Image = System.Windows.Controls.Image;
using Label = System.Windows.Controls.Label;
using ListView = System.Windows.Controls.ListView;
using Task = System.Threading.Tasks.Task;
using Newtonsoft.Json;
using NLog;
using System.Security.Principal;
using System.DirectoryServices.AccountManagement;
using System.Windows.Interop;
using System.Net.Http;
using System.Net.NetworkInformation;

namespace DravoVo
{
	/// <summary>
	/// Логика взаимодействия для LayerWindow.xaml
	/// </summary>
	public partial class LayerWindow : BaseWindow
	{
		public LayerWindow()
		{
			// Named elements such as mainGrid, listPages and menuPages are created here, so this
			// must run before any handler uses them.
			this.InitializeComponent();
		}

		#region Фильтрация меню

		private async void enableMeetsFilter(object sender)
		{
			var button = sender as Button;

			try
			{
				// Hit testing is turned off before the wait, so repeated clicks during the 500 ms
				// delay cannot start a second opening.
				button.IsHitTestVisible = false;
				await Task.Delay(500);

				// If the window began closing during the wait, no popup is shown and the button
				// gets its input back at once.
				if (this.isClosing)
				{
					button.IsHitTestVisible = true;
					return;
				}

				// The anchor is the button's centre in mainGrid coordinates, raised by ALIGN_STEP;
				// a centre of (200, 300) gives (200, 300 - ALIGN_STEP).
				var position = MathExtensions.Center(button.GetBounds(this.mainGrid));

				// Index 4 is selected before the popup opens, and the hide handler resets it to
				// -1.
				this.listPages.SelectedIndex = 4;

				this.menuPages.ShowAtPoint(new Point(position.X, position.Y - ControlExtensions.ALIGN_STEP), PopupPosition.CenterTop, offset: 0);

				this.menuPages.IsVisibleChanged += visibilityChanged;
				// Detaches on the first hide, so each opening adds exactly one handler. The button
				// is re-enabled once the menu hides.
				void visibilityChanged(object sx, DependencyPropertyChangedEventArgs ex)
				{
					if (this.menuPages.IsVisible == true)
						return;

					this.listPages.SelectedIndex = -1;
					this.menuPages.IsVisibleChanged -= visibilityChanged;
					button.IsHitTestVisible = true;

					// Once the popup is gone, the current whiteboard page preview is shown again.
					this.MakePreviewPageVisible(this.CurrentWhiteboardPageKey);
				}
			}
			catch { button.IsHitTestVisible = true; }
		}

		#endregion
	}
}
