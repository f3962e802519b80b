using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DravoVo.Utils;

namespace DravoVo
{
    /// <summary>
    /// The program's message box: a message with an icon and Yes/No or OK buttons. Result is true
    /// for Yes or OK, false for No, and null when it is closed without an answer.
    /// </summary>
    public class PromptDialog : BaseWindow
    {
        public enum IconType { None, Info, Success, Alert, Question }

        public enum ButtonsType { Ok, YesNo }

        public PromptDialog(string message, string title = null, IconType icon = IconType.Info, ButtonsType buttons = ButtonsType.Ok)
        {
            Title = title ?? string.Empty;
            Name = "Prompt";
            WindowStyle = WindowStyle.ToolWindow;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Topmost = true;
            MaxWidth = 600;

            var panel = new DockPanel { Margin = new Thickness(16) };
            var buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
            DockPanel.SetDock(buttonPanel, Dock.Bottom);
            panel.Children.Add(buttonPanel);

            var glyph = new TextBlock { FontSize = 28, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Top, Text = Glyph(icon) };
            panel.Children.Add(glyph);
            panel.Children.Add(new TextBlock { Text = message ?? string.Empty, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });

            if (buttons == ButtonsType.YesNo)
            {
                buttonPanel.Children.Add(MakeButton(LanguageDictionary.Default.GetValue("DialogYes") ?? "Yes", true));
                buttonPanel.Children.Add(MakeButton(LanguageDictionary.Default.GetValue("DialogNo") ?? "No", false));
            }
            else
            {
                buttonPanel.Children.Add(MakeButton(LanguageDictionary.Default.GetValue("DialogOk") ?? "OK", true));
            }

            Content = panel;
        }

        public bool? Result { get; private set; }

        public static bool? Prompt(Window owner, string message, string title = null) =>
            Show(owner, message, title, IconType.Question, ButtonsType.YesNo);

        public static bool? ShowAlert(Window owner, string message, string title = null) =>
            Show(owner, message, title, IconType.Alert, ButtonsType.Ok);

        public static bool? ShowSuccess(Window owner, string message, string title = null) =>
            Show(owner, message, title, IconType.Success, ButtonsType.Ok);

        public static bool? ShowInfo(Window owner, string message, string title = null) =>
            Show(owner, message, title, IconType.Info, ButtonsType.Ok);

        private static bool? Show(Window owner, string message, string title, IconType icon, ButtonsType buttons)
        {
            var dialog = new PromptDialog(message, title, icon, buttons);
            if (owner != null && owner.IsVisible)
                dialog.Owner = owner;
            dialog.ShowDialog();
            return dialog.Result;
        }

        private Button MakeButton(string text, bool result)
        {
            var button = new Button { Content = text, MinWidth = 80, Margin = new Thickness(8, 0, 0, 0), IsDefault = result, IsCancel = !result };
            button.Click += (s, e) =>
            {
                Result = result;
                Close();
            };
            return button;
        }

        private static string Glyph(IconType icon)
        {
            switch (icon)
            {
                case IconType.Alert: return "\u26A0";
                case IconType.Success: return "\u2714";
                case IconType.Question: return "?";
                case IconType.Info: return "\u2139";
                default: return string.Empty;
            }
        }
    }
}
