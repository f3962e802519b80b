/*
 * Builds the on-page view for plain-text file elements and supplies their text and email
 * attachment name. TryCreateContentAsync reads the stored bytes as UTF-8, creates a TextBoxControl
 * and wires handlers among the element, the text box and the window. It then adds the box to the
 * item's container and waits until the first measured text size has run Initialize or the box has
 * unloaded. Foreground color travels as a one-property JSON state string, and edited text is saved
 * as UTF-8 bytes when edit mode ends.
 */
using Newtonsoft.Json;
using DravoVo.Utils;
using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Text.RegularExpressions;
using System.Windows.Shell;

namespace DravoVo
{
    public class TextElementFactory : FileElementFactoryBase
    {
        public override bool CanDuplicate => true;

        public override bool CanDuplicateAsImage => false;

        public override bool CanOpen => true;

        public override bool CanSend => true;

        public override bool CanDrawOver => false;

        /// <summary>
        /// Only the .txt extension is accepted by this factory.
        /// </summary>
        public override string[] AllowedExtensions => new string[] { ".txt" };

        /// <summary>
        /// Returns the ready text box, or null if the element is disposed, the box unloads before
        /// initializing, or any step throws.
        /// </summary>
        public override async Task<FrameworkElement> TryCreateContentAsync(ListBoxItem listBoxItem, Action onDataEdited = null)
        {
            try
            {
                InkPageElement inkPageElement = listBoxItem.DataContext as InkPageElement;

                if (inkPageElement.IsDisposed)
                {
                    return null;
                }

                // Completed with true by the Initialize callback or false by the Unloaded handler;
                // the method awaits it before returning.
                inkPageElement.IsTransparent = true;
                TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

                Grid container = listBoxItem.FindRecursiveChildByName<Grid>("contentCnt", 1000);
                // Stays false until the first nonzero text size arrives; that first size runs
                // Initialize instead of a plain resize.
                bool contentLoaded = false;
                // Set by initializeTools and called on popup close or unload to detach the popup's
                // custom buttons.
                Action removeTools = null;
                container.FindRecursiveChildByName<ContentControl>("loader", 1000).Visibility = Visibility.Collapsed;

                // The shown text may be cut for length, while wholeText keeps every character for
                // editing.
                string text = await GetTextAsync(inkPageElement).ConfigureAwait(true);
                string wholeText = await GetTextAsync(inkPageElement, true).ConfigureAwait(true);

                // The two reads above are awaited, so the element may have been disposed
                // meanwhile.
                if (inkPageElement.IsDisposed)
                {
                    return null;
                }

                Window window = Window.GetWindow(listBoxItem);

                TextBoxControl content = new TextBoxControl()
                {
                    Name = "content",
                    FontSize = 40,
                    Opacity = 0,
                    Text = text,
                    Foreground = (Brush)GetForegroundFromJson((string)inkPageElement.State),
                    DataContext = inkPageElement
                };

                // Saves each new foreground as JSON state; contentLoaded is passed along, so
                // changes before the first layout carry false.
                DependencyPropertyChangedEventHandler foregroundChanged = (sx, ex) =>
                {
                    string serializedForeground = SetForegroundToJson((SolidColorBrush)ex.NewValue);
                    inkPageElement.SetState(serializedForeground, contentLoaded, false);
                };

                // The foreground handler is detached while the stored state is applied, so loading
                // the state does not write it straight back.
                EventHandler<bool> updateState = (sx, updated) =>
                {
                    content.ForegroundChanged -= foregroundChanged;
                    content.Foreground = (Brush)GetForegroundFromJson((string)inkPageElement.State);
                    content.ForegroundChanged += foregroundChanged;
                };

                // Leaving or entering fullscreen stops any running speech recognizer.
                EventHandler<bool> inFullscreenChanged = (sx, updated) =>
                {
                    content.StopSpeechRecognizer().Forget(true);
                };

                DependencyPropertyChangedEventHandler textSizeChanged = (sx, ex) =>
                {
                    Size textSize = (Size)ex.NewValue;

                    // Zero or negative widths are ignored, so an unmeasured box neither
                    // initializes nor resizes.
                    if (textSize.Width <= 0)
                    {
                        return;
                    }

                    if (!contentLoaded)
                    {
                        contentLoaded = true;

                        // Initialize gets a 20 by 20 minimum, a 2500 by 2500 maximum and 0.4; once
                        // it calls back, the editable and browsable flags are bound two-way to the
                        // element.
                        Size size = new Size(20, 20);
                        Size maxSize = new Size(2500, 2500);

                        Initialize(listBoxItem, textSize, size, maxSize, 0.4, () =>
                        {
                            BindingOperations.SetBinding(content, TextBoxControl.EditableProperty, new Binding("Editable")
                            {
                                Source = inkPageElement,
                                Mode = BindingMode.TwoWay
                            });

                            BindingOperations.SetBinding(content, TextBoxControl.BrowsableProperty, new Binding("Browsable")
                            {
                                Source = inkPageElement,
                                Mode = BindingMode.TwoWay
                            });

                            tcs.TrySetResult(true);
                        });

                        return;
                    }

                    // Notify size changed after (i.e. not when the control is initialized with a given size)
                    inkPageElement.SetSize(textSize, false);

                    // Later sizes also resize the container to match the text.
                    ControlUtils.SetControlSize(container, textSize);
                };

                // Touches on the text box, inside the element tools menu, or on the keyboard or
                // menu buttons keep edit mode; any other touch in the window ends it.
                EventHandler<TouchEventArgs> touchDown = (sx, ex) =>
                {
                    if (ex.IsOverElement(content))
                    {
                        return;
                    }

                    if (ex.IsInside<PopupMenu>("menuElementTools"))
                    {
                        return;
                    }

                    // Hide keyboard
                    if (!ex.IsInside<Button>("keyboardButton", "openMenuButton"))
                    {
                        inkPageElement.Editable = false;
                    }
                };

                // Runs on every change of the text box's editable flag.
                DependencyPropertyChangedEventHandler editableChanged = async (sx, ex) =>
                {
                    if (inkPageElement.IsDisposed)
                    {
                        return;
                    }

                    // The window touch handler is attached only while editing, so touching
                    // elsewhere can end edit mode.
                    if ((bool)ex.NewValue)
                    {
                        window.PreviewTouchDown += touchDown;
                        // A long note shows cut; editing holds the whole text, so leaving edit
                        // mode saves none of it cut.
                        if (content.Text == text)
                            content.Text = wholeText;
                        return;
                    }

                    // Leaving edit mode detaches the touch handler and moves focus back to the
                    // list item.
                    window.PreviewTouchDown -= touchDown;

                    listBoxItem.Focus();

                    // Notify text changed
                    byte[] data = string.IsNullOrWhiteSpace(content.Text) ? null : Encoding.UTF8.GetBytes(content.Text);

                    // Blank or whitespace-only text is saved as null data instead of bytes.
                    await inkPageElement.SetDataAsync(data).ConfigureAwait(true);

                    // Saving is awaited, so disposal is checked again before onDataEdited runs.
                    if (inkPageElement.IsDisposed)
                    {
                        return;
                    }

                    if (onDataEdited != null)
                    {
                        onDataEdited();
                    }
                };

                // Declared before assignment so the lambda can refer to its own variable.
                RoutedEventHandler unloadedHandler = null;
                unloadedHandler = (sx, ex) =>
                {
                    inkPageElement.StateChanged -= updateState;
                    inkPageElement.InFullscreenChanged -= inFullscreenChanged;

                    content.TextSizeChanged -= textSizeChanged;
                    content.ForegroundChanged -= foregroundChanged;
                    content.EditableChanged -= editableChanged;

                    window.PreviewTouchDown -= touchDown;

                    // Clearing initializeTools and calling removeTools detaches popup wiring that
                    // still points at this unloaded box.
                    initializeTools = null;

                    removeTools?.Invoke();

                    // If initialization already completed, TrySetResult leaves the true result in
                    // place; otherwise the awaiting method returns null.
                    tcs.TrySetResult(false);
                };

                // Given an open popup, puts the TextBoxButtons template, bound to the text box,
                // into the popup's CustomButtons slot.
                initializeTools = popupElement =>
                {
                    if (popupElement is null || popupElement.IsDisposed())
                    {
                        return;
                    }

                    // Closing the popup runs removeTools, which empties the slot and detaches
                    // these handlers.
                    EventHandler closed = (sx, ex) => removeTools?.Invoke();

                    popupElement.Closed += closed;

                    ContentControl customButtons = popupElement.FindRecursiveChildByName<ContentControl>("CustomButtons", 1000);

                    var customButtonsControl = new Control()
                    {
                        Template = listBoxItem.TryFindResource("TextBoxButtons") as ControlTemplate,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Center,
                        DataContext = content
                    };

                    // Any change of edit mode closes the popup.
                    DependencyPropertyChangedEventHandler innerEditableChanged = (sx, ex) =>
                    {
                        if (popupElement is null)
                        {
                            return;
                        }

                        popupElement.Close();
                    };

                    customButtons.Content = customButtonsControl;

                    content.EditableChanged += innerEditableChanged;

                    // Overwrites any earlier removeTools, so only the latest popup's wiring is
                    // tracked.
                    removeTools = () =>
                    {
                        content.EditableChanged -= innerEditableChanged;
                        popupElement.Closed -= closed;
                        customButtons.Content = null;
                    };
                };

                // Subscribe
                inkPageElement.StateChanged += updateState;
                inkPageElement.InFullscreenChanged += inFullscreenChanged;
                content.ForegroundChanged += foregroundChanged;
                content.TextSizeChanged += textSizeChanged;
                content.EditableChanged += editableChanged;
                // Unloaded cleanup detaches every handler attached just above.
                content.InsertRouteEventHandler("Unloaded", unloadedHandler, 0);

                // The box is added at Background priority; its first measured size then fires
                // TextSizeChanged, which starts Initialize.
                listBoxItem.Dispatcher.InvokeAsync(() =>
                {
                    container.Children.Add(content);
                }, DispatcherPriority.Background);

                // Resumes only after Initialize's callback (true) or the Unloaded handler (false).
                bool initialized = await tcs.Task.ConfigureAwait(true);

                if (!initialized)
                {
                    return null;
                }

                return content;
            }
            catch (Exception ex)
            {
                // Errors are logged when a logger resolves, and the caller gets null.
                ILogger logger = ServiceLocator.Default.Resolve<ILogger>();
                logger?.Error(ex);
                return null;
            }
        }

        public override async Task<EmailAttachment> GetEmailAttachmentAsync(InkPageElement inkPageElement)
        {
            string fileName = inkPageElement.Name;

            // Only a file named mp_note.txt gets a name taken from its text; other files keep
            // their element name.
            if (fileName == "mp_note.txt")
            {
                var text = await this.GetTextAsync(inkPageElement).ConfigureAwait(true);
                // Line breaks and tabs become spaces and runs of whitespace collapse, so
                // "a\r\n\tb" becomes "a b".
                text = text.Replace("\r", " ").Replace("\n", " ").Replace("\t", " ").Trim();
                text = Regex.Replace(text, "\\s+", " ");

                // Text longer than 25 characters is cut to its first 20, so a 30-character note
                // gives 20 characters, while a 23-character note is kept whole.
                string namePart = text.Length > 25 ? text.Substring(0, 20) : text;

                // The element's extension is added before the name is cleaned, with "_" passed as
                // the replacement argument.
                fileName = DravoVo.Utils.FileUtils.CleanFileName(namePart + inkPageElement.Extension, "_", true);
            }

            var attachment = new EmailAttachment()
            {
                FileName = fileName,
                FilePath = inkPageElement.FileUrl
            };

            return attachment;
        }

        private async Task<string> GetTextAsync(InkPageElement inkPageElement, bool whole = false)
        {
            byte[] data = await inkPageElement.GetDataAsync().ConfigureAwait(true);
            // Missing data reads as an empty string.
            string text = data != null ? Encoding.UTF8.GetString(data) : string.Empty;

            // Unless whole is asked for, text over 2010 characters is cut to 2000 plus "...", for
            // example 3000 characters become 2003; text of 2001 to 2010 characters is kept whole.
            if (!whole && text.Length > 2010)
            {
                text = text.Substring(0, 2000) + "...";
            }

            return text;
        }

        private SolidColorBrush GetForegroundFromJson(string json)
        {
            // A null or empty state falls back to a black foreground.
            if (string.IsNullOrEmpty(json))
            {
                return Brushes.Black;
            }

            try
            {
                var anonymousType = new
                {
                    Foreground = string.Empty,
                };

                // Only a Foreground string property is read from the JSON.
                var data = JsonConvert.DeserializeAnonymousType(json, anonymousType);

                // A JSON literal null yields a null brush here, not black.
                if (data == null)
                {
                    return null;
                }

                // The stored color string is converted back to a brush by the ToColorBrush
                // extension.
                return data.Foreground.ToColorBrush(null, true, true);
            }
            catch 
            {
                // Unparsable state also falls back to black.
                return Brushes.Black;
            }
        }

        private string SetForegroundToJson(SolidColorBrush foreground)
        {
            // SolidColorBrush.ToString gives the color as a hex string, which
            // GetForegroundFromJson reads back through the same Foreground property.
            var anonymousType = new
            {
                Foreground = foreground.ToString()
            };

            string json = JsonConvert.SerializeObject(anonymousType);

            return json;
        }
    }
}
