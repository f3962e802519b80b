using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DravoVo.Utils;

namespace DravoVo
{
    /// <summary>
    /// Shown while the voice commands listen: the phrases just heard, each with its confidence.
    /// </summary>
    public class ListenWindow : BaseWindow
    {
        public ListenWindow()
        {
            WindowStyle = WindowStyle.ToolWindow;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ShowActivated = false;
            Topmost = true;
            MinWidth = 240;

            var phrases = new ItemsControl { Margin = new Thickness(12) };
            phrases.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(VoiceManager.DetectedPhrases)) { Source = VoiceManager.Default });
            var item = new FrameworkElementFactory(typeof(TextBlock));
            item.SetBinding(TextBlock.TextProperty, new MultiBinding
            {
                StringFormat = "{0} ({1}%)",
                Bindings = { new Binding(nameof(DetectedPhraseCommand.Phrase)), new Binding(nameof(DetectedPhraseCommand.Confidence)) }
            });
            phrases.ItemTemplate = new DataTemplate { VisualTree = item };
            Content = phrases;
        }
    }
}
