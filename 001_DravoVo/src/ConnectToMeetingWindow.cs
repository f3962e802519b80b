/*
 * Keeps a history of joined server addresses in a JSON file under the common application data
 * folder, formats typed text, closes the window once a non-local meeting becomes current, and
 * resets the find controls. AddItemToHistoryList cleans up and deduplicates an address, then calls
 * SaveHistoryList. SaveHistoryList trims the list to its newest five entries and writes it, or
 * deletes the file when the list is null or empty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Newtonsoft.Json;
using DravoVo.Utils;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for ConnectToMeetingWindow.xaml
    /// </summary>
    public partial class ConnectToMeetingWindow : BaseWindow
    {
        /// <summary>The history of the servers joined, beside the program's settings.</summary>
        private static string JsonFilePath => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\" + App.Current.OwnerCustomizations.AppName + @"\server_history.json";

        /// <summary>Drops what this window registered outside itself: its messenger actions.</summary>
        private void ResetExternalReferences()
        {
            Messenger.Default.UnregisterAction(this);
        }

        //<summary>Saves server history to disk.</summary>
        private void SaveHistoryList()
        {
            try
            {
                string fileName = JsonFilePath;
                if (historyList != null)
                {
                    // Trims from the front, so the oldest entries go first: seven entries lose the
                    // first two.
                    while(historyList.Count > 5)
                        historyList.RemoveAt(0);

                    if (historyList.Count > 0)
                    {
                        string history = JsonConvert.SerializeObject(historyList);
                        Utils.FileUtils.WriteAllText(fileName, history);
                    }
                    else
                        Utils.FileUtils.TryDelete(fileName);
                }
                else
                    Utils.FileUtils.TryDelete(fileName);
            }
            catch { }
        }

        //<summary>
        //Adds an item to the servers history list
        //Older items are automatically removed if limit is exceeded.
        //</summary>
        //<param name="newItem">New item to add to the list.</param>
        //<returns>True if item was added.</returns>
        private bool AddItemToHistoryList(string newItem)
        {
            var success = false;
            if (string.IsNullOrEmpty(newItem))
                return success;

            if (historyList == null)
                historyList = new List<string>();

            // Only one trailing slash is removed: "host//" becomes "host/".
            if (newItem.EndsWith("/"))
                newItem = newItem.Substring(0, newItem.Length-1);

            // Addresses ending in "?" are never stored, and duplicates are found by exact,
            // case-sensitive comparison.
            if (!newItem.EndsWith("?") && !historyList.Any(item => item == newItem))
            {
                historyList.Add(newItem);
                success = true;
            }

            // The file is rewritten only when the list actually gained an entry.
            if(success)
                SaveHistoryList();
        
            return success;
        }

        private void TextBoxEx_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            var textBox = sender as TextBoxEx;

            var change = e.Changes.FirstOrDefault();
            // Only insertions are reformatted, so deletions leave the text as the user left it.
            if(change == null || change.AddedLength == 0)
                return;

            var originalCaretPosition = textBox.CaretIndex;
            // If the caret was at the end, it follows the end after formatting, which can make the
            // text longer; otherwise it keeps its old index.
            var append = originalCaretPosition == textBox.Text.Length;

            // Format
            textBox.Text = textBox.Text.FormatToSerialString(3, "-", 11);

            // Update cursor position
            textBox.CaretIndex = append ? textBox.Text.Length : originalCaretPosition;
        }

        private void ApplicationManager_PropertyChanged(object s, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(Utils.ApplicationManager.Default.CurrentMeeting))
                return;

            // Returns when the meeting is null or local, leaving the window open.
            if (Utils.ApplicationManager.Default.CurrentMeeting?.IsLocal != false)
                return;

            this.Dispatcher.InvokeAsync(() =>
            {
                // DialogResult may only be set on a window shown as a dialog; WPF throws
                // otherwise.
                if (this.IsModal())
                {
                    userClosed = true;
                    DialogResult = true;
                }
                this.TryClose();
            });
        }

        private void ResetFindControls()
        {
            StopFindButton.Visibility = Visibility.Collapsed;
            FindProgress.Text = "";
            FindButton.Visibility = Visibility.Visible;
        }
    }
}
