/*
 * Supplies browser content for page elements backed by ".url" internet shortcut files.
 * TryCreateContentAsync reads the shortcut URL and the current address, builds a
 * WebBrowserControl, and wires handlers that keep the element's JSON state and the browser address
 * in step. It then waits until the browser either initializes or unloads. The current address is
 * taken from the "Address" in the element's state, then from the file, then from the application
 * default. Opening uses that address, and sending writes it into a temporary shortcut file.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DravoVo.Utils;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Documents;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Xaml;
using System.Windows.Threading;
using System.Windows.Interop;
using Artefact;
using System.Runtime.InteropServices;
using System.Web;
using System.Windows.Ink;
using CefSharp;
using CefSharp.Wpf;

namespace DravoVo
{
    public class BrowserElementFactory : FileElementFactoryBase
    {
        public override bool CanDuplicate => true;
        public override bool CanDuplicateAsImage => true;
        public override bool CanOpen => true;
        public override bool CanSend => true;
        public override bool CanDrawOver => true;
        public override string[] AllowedExtensions => new[] { ".url" };

        /// <summary>
        /// Returns the browser control only once it has initialized. It returns null if the element
        /// is disposed, if an exception is thrown, or if the control unloads first. Disposal is
        /// checked again after each await because the element can be disposed while a read is
        /// pending.
        /// </summary>
        public override async Task<FrameworkElement> TryCreateContentAsync(ListBoxItem listBoxItem, Action onDataEdited = null)
        {
            InkPageElement inkPageElement = null;
            bool contentLoaded = false;
            WebBrowserControl content = null;
            DependencyPropertyChangedEventHandler addressChanged = null;
            TaskCompletionSource<bool> tcs = null;
            EventHandler<bool> updateState = null;
            EventHandler browserInitialized = null;
            Action removeTools = null;
            Grid container = null;

            try
            {
                inkPageElement = listBoxItem.DataContext as InkPageElement;

                if (inkPageElement.IsDisposed)
                {
                    return null;
                }

                tcs = new TaskCompletionSource<bool>();

                // The URL stored in the file becomes the control's Home, while the current
                // address, which prefers the saved state, becomes its starting Address.
                var lastState = await GetUrlFromFileAsync(inkPageElement.FileUrl);

                if (inkPageElement.IsDisposed)
                {
                    return null;
                }

                string filePath = await GetCurrentUrlAsync(inkPageElement);

                if (inkPageElement.IsDisposed)
                {
                    return null;
                }

                Size newSize = new Size(20, 20);
                var sizes = ApplicationManager.Default.BrowserSize;
                // Each dimension of the maximum size is at least 1920; for example, a browser size
                // of 2560x1080 gives 2560x1920.
                var maxSize = new Size(Math.Max(1920, sizes.Width), Math.Max(1920, sizes.Height));
                double scale = 0.4;

                removeTools = null;
                contentLoaded = false;
                container = listBoxItem.FindRecursiveChildByName<Grid>("contentCnt");

                content = new WebBrowserControl { Name = "content" };
                content.Address = filePath;
                content.Home = lastState;

                // Each navigation is stored as JSON in the element's state. The contentLoaded flag
                // tells SetState whether the browser had finished initializing when the change
                // happened.
                addressChanged = (sx, ex) =>
                {
                    var newState = SetAddressToJson((string)ex.NewValue);
                    inkPageElement.SetState(newState, contentLoaded, false);
                };

                // The address handler is detached while the state is copied back into Address, so
                // this write is not serialized and pushed into the state again as a new change.
                updateState = (sx, updated) =>
                {
                    content.AddressChanged -= addressChanged;
                    content.Address = GetAddressFromJson(inkPageElement.State);
                    content.AddressChanged += addressChanged;
                };

                // Once the browser is ready, Browsable is bound two-way to the element, and the
                // task awaited below completes with true.
                browserInitialized = (sx, ex) =>
                {
                    System.Windows.Data.Binding bgBinding = new Binding("Browsable");
                    bgBinding.Source = inkPageElement;
                    bgBinding.Mode = BindingMode.TwoWay;
                    content.SetBinding(WebBrowserControl.BrowsableProperty, bgBinding);

                    contentLoaded = true;

                    tcs.TrySetResult(true);
                };

                // Detaches every handler and clears the popup tools. Completing the task with
                // false lets the awaiting method return null instead of waiting forever if the
                // control unloads before it initializes. TrySetResult ignores any completion after
                // the first.
                RoutedEventHandler unloaded = (sx, ex) =>
                {
                    inkPageElement.StateChanged -= updateState;
                    content.BrowserInitialized -= browserInitialized;
                    content.AddressChanged -= addressChanged;

                    initializeTools = null;

                    removeTools?.Invoke();

                    tcs.TrySetResult(false);
                };

                initializeTools = OnInitializeTools;

                inkPageElement.StateChanged += updateState;
                content.AddressChanged += addressChanged;
                content.BrowserInitialized += browserInitialized;
                content.InsertRouteEventHandler("Unloaded", unloaded, 0);

                // SizeBrowser is passed as a callback, and it adds the control to the grid at
                // Background dispatcher priority.
                Initialize(listBoxItem, sizes, newSize, maxSize, scale, SizeBrowser);

                // Resumes when either the initialized handler or the unloaded handler completes
                // the task.
                if (await tcs.Task)
                {
                    return content;
                }

                return null;
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
                return null;
            }

            // Fills the popup's CustomBar with the WebBrowserBar template bound to the browser,
            // and fills CustomButtons with a Browsable toggle. removeTools undoes both, and it
            // runs when the popup closes or the control unloads.
            void OnInitializeTools(PopupMenu popupElement)
            {
                if (popupElement == null || popupElement.IsDisposed())
                {
                    return;
                }

                popupElement.Closed += closed;

                ContentControl customBar = popupElement.FindRecursiveChildByName<ContentControl>("CustomBar");
                ContentControl customButtons = popupElement.FindRecursiveChildByName<ContentControl>("CustomButtons");

                Control customAreas = new Control { Template = popupElement.TryFindResource("WebBrowserBar") as ControlTemplate, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center, DataContext = content, Background = Brushes.Transparent, Cursor = Cursors.Arrow };
                customBar.Content = customAreas;

                ButtonEx editButton = new ButtonEx { Style = popupElement.TryFindResource("BrowseButtonStyle") as Style };
                editButton.Click += async (sx, ex) =>
                {
                    try
                    {
                        // The button ignores clicks during the 300 ms delay. The finally block
                        // re-enables it and closes the popup even if toggling throws.
                        editButton.IsHitTestVisible = false;

                        await Task.Delay(300);

                        // Through the two-way binding set on initialization, this toggle reaches
                        // the browser's Browsable property.
                        inkPageElement.Browsable = !inkPageElement.Browsable;
                    }
                    catch { }
                    finally
                    {
                        editButton.IsHitTestVisible = true;
                        popupElement.Close();
                    }
                };
                customButtons.Content = editButton;

                removeTools = () =>
                {
                    popupElement.Closed -= closed;

                    customBar.Content = null;
                    customButtons.Content = null;
                };

                void closed(object sx, EventArgs ex)
                {
                    removeTools?.Invoke();
                }
            }

            void SizeBrowser()
            {
                listBoxItem.Dispatcher.InvokeAsync(UpdateLayout, DispatcherPriority.Background);
            }

            void UpdateLayout()
            {
                // If no grid named "contentCnt" was found, the control is never placed into the
                // visual tree.
                if (container != null)
                {
                    container.Children.Add(content);
                }
            }
        }

        public override async Task<string> GetOpenCommandAsync(InkPageElement inkPageElement)
        {
            return await GetCurrentUrlAsync(inkPageElement);
        }

        public override async Task<EmailAttachment> GetEmailAttachmentAsync(InkPageElement inkPageElement)
        {
            try
            {
                string currentUrl = await GetCurrentUrlAsync(inkPageElement);
                // Writes the same INI layout that GetUrlFromFileAsync parses: a
                // "[InternetShortcut]" header and a "URL=" line.
                byte[] data = Encoding.UTF8.GetBytes("[InternetShortcut]" + Environment.NewLine + "URL=" + currentUrl);
                string tempFile = Path.GetTempFileName() + ".url";
                await Task.Run(() => { FileUtils.WriteAllBytes(tempFile, data); });

                var name = inkPageElement.Name;
                // The default element name is replaced by a file-safe form of the URL. Names
                // longer than 25 characters are cut to 20, so a 30-character name keeps 20
                // characters and a 24-character name is kept whole. The extension is appended
                // after the cut.
                if (name == "mp_browser.url")
                {
                    name = FileUtils.CleanFileName(currentUrl, "_", true);
                    if (name.Length > 25)
                    {
                        name = name.Substring(0, 20);
                    }
                    name += inkPageElement.Extension;
                }

                EmailAttachment attachment = new EmailAttachment { FileName = name };
                attachment.FilePath = tempFile;
                return attachment;
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
                return null;
            }
        }

        /// <summary>
        /// Returns null when the file is missing and an empty string when no bytes are read. For
        /// INI shortcut text it returns the value following "URL=" on its line; for other text it
        /// returns the whole text.
        /// </summary>
        private async Task<string> GetUrlFromFileAsync(string filePath)
        {
            return await Task.Run(() =>
            {
                if (!File.Exists(filePath))
                {
                    return null;
                }

                byte[] data = FileUtils.ReadAllBytes(filePath);
                var text = data != null
                    ? Encoding.UTF8.GetString(data)
                    : string.Empty;

                if (text.Contains("[InternetShortcut]"))
                {
                    // Parse the INI.
                    return text.RightToFirst("URL=", false, StringComparison.OrdinalIgnoreCase).LeftToFirst(Environment.NewLine, false, StringComparison.OrdinalIgnoreCase);
                }

                return text;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns null for empty or malformed JSON rather than throwing, so callers fall back to
        /// other sources.
        /// </summary>
        private string GetAddressFromJson(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }

            try
            {
                var anonymousType = new { Address = string.Empty };
                var o = JsonConvert.DeserializeAnonymousType(json, anonymousType);
                return o?.Address;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Resolves the address in order: the state's Address, then the URL in the file, then the
        /// application's default URL. A file that exists but has no usable URL yields an empty
        /// string, not the default.
        /// </summary>
        private async Task<string> GetCurrentUrlAsync(InkPageElement inkPageElement)
        {
            if (inkPageElement.IsDisposed)
            {
                return null;
            }

            string address = GetAddressFromJson(inkPageElement.State);

            if (string.IsNullOrEmpty(address))
            {
                address = await GetUrlFromFileAsync(inkPageElement.FileUrl);

                if (address == null)
                {
                    address = ApplicationManager.Default.BrowserDefaultUrl;
                }
            }

            return address;
        }

        /// <summary>
        /// Produces an object with a single Address property, which is the shape GetAddressFromJson
        /// reads back.
        /// </summary>
        private string SetAddressToJson(string address)
        {
            return JsonConvert.SerializeObject(new { Address = address });
        }
    }
}
