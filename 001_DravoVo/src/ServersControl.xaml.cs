/*
 * Backs a settings panel. On load it marks the cast service enabled under a per-user registry key
 * and mirrors that key's prompt value in a checkbox. Text typed into the box is regrouped with
 * separators.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using DravoVo.Utils;
using System.Windows;
using System.Windows.Controls;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for ServersControl.xaml
    /// </summary>
    public partial class ServersControl : UserControl
    {
        public ServersControl()
        {
            InitializeComponent();

            // CreateSubKey opens the key or creates it when absent, and enabled is rewritten to
            // true every time the control is built.
            var res = Registry.CurrentUser.CreateSubKey(@"Software\App Dynamic\AirServer\Services\GoogleCast");
            res.SetValue("enabled", "true");
            if (Converter.ToBoolean(res.GetValue("prompt"), false))
                GoogleCastPrompt.IsChecked = true;
        }

        private void GoogleCastPrompt_Click(object sender, RoutedEventArgs e)
        {
            var res = Registry.CurrentUser.CreateSubKey(@"Software\App Dynamic\AirServer\Services\GoogleCast");
            // Stored as the strings true or false, which is the form the constructor reads back.
            res.SetValue("prompt", GoogleCastPrompt.IsChecked == true ? "true" : "false");
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var textBox = sender as TextBox;
            var systemCaretIndex = textBox.CaretIndex;
            // Records whether the caret sat at the end, so typing at the end keeps it there after
            // reformatting changes the length.
            var textBoxCaretIndex = systemCaretIndex == textBox.Text.Length;
            if (e.Changes.FirstOrDefault() is TextChange addedText)
            {
                // Only insertions are reformatted, so pure deletions leave the text exactly as the
                // user edited it.
                if (addedText.AddedLength <= 0)
                    return;
            }
            else
                return;


            textBox.Text = textBox.Text.FormatToSerialString(3, "-", 11);

            textBox.CaretIndex = textBoxCaretIndex ? textBox.Text.Length : systemCaretIndex;
        }
    }
}
