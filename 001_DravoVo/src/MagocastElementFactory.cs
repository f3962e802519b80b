/*
 * Builds the displayed content for a ".magocast" page element. It reads the element's JSON file
 * off the UI thread and checks through MagocastUtils that the named caster exists on its server.
 * It then shows either a "SelfCast"-styled control, when the stored user id matches
 * UHWIDEngine.UID, or a WebBrowserControl pointed at a local reader page. The returned task
 * completes once that content is loaded or initialized, or yields null if it unloads first. For a
 * viewer, a popup button asks for input rights; once they are granted, touches and keys are
 * forwarded through Messenger until editing ends.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Newtonsoft.Json;
using DravoVo.Utils;
using UHWID;
using Point = System.Windows.Point;

namespace DravoVo
{
    /// <summary>
    /// One instance can create content for many elements, and both fields below are shared by all
    /// of them.
    /// </summary>
    public class MagocastElementFactory : FileElementFactoryBase
    {
        /// <summary>
        /// Cancels the pending input-rights request. It is replaced on each edit-button click,
        /// times out after 10 seconds and is cancelled on unload. Because it is a field, a button
        /// built for any element starts disabled while a request is pending.
        /// </summary>
        private CancellationTokenSource askCTS;
        /// <summary>
        /// Set to false once a self-cast element is created, and nothing here sets it back, so
        /// CanDrawOver stays false for later elements of this factory.
        /// </summary>
        private bool canDrawOver = true;

        public override bool CanDuplicate => false;

        public override bool CanDuplicateAsImage => true;

        public override bool CanOpen => false;

        public override bool CanSend => false;

        public override bool CanDrawOver => canDrawOver;

        public override string[] AllowedExtensions => new string[]
        {
            ".magocast"
        };

        public MagocastElementFactory()
        {
        }
        
        /// <summary>
        /// Returns null when the element is disposed (checked before and after the file read), when
        /// the caster is not found, when the content unloads before it is ready, or on any
        /// exception, which is logged. Otherwise it returns the content once tcs receives true.
        /// </summary>
        public override async System.Threading.Tasks.Task<FrameworkElement> TryCreateContentAsync(ListBoxItem listBoxItem, Action onDataEdited = null)
        {
            try
            {
                InkPageElement inkPageElement = listBoxItem.DataContext as InkPageElement;
                if (inkPageElement.IsDisposed)
                {
                    return null;
                }
                // Set to true by browser initialization or control load and to false by unload;
                // only the first TrySetResult counts, so later calls don't change the awaited
                // result.
                TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
                string json = await System.Threading.Tasks.Task.Run(() => FileUtils.ReadAllText(inkPageElement.FileUrl));
                // The element can be disposed while the file is read on a pool thread, so it is
                // checked again before any UI is built.
                if (inkPageElement.IsDisposed)
                {
                    return null;
                }
                MagocastInfo data = JsonConvert.DeserializeObject<MagocastInfo>(json);
                Size size = new System.Windows.Size(250, 250);
                Size page = data.Size;
                // Each dimension is at least 1920: a 1280x2400 page gives a total of 1920x2400.
                Size total = new Size(Math.Max(1920, page.Width), Math.Max(1920, page.Height));
                Action removeTools = null;
                Grid container = listBoxItem.FindRecursiveChildByName<Grid>("contentCnt", 1000);
                FrameworkElement content = null;
                CancellationTokenSource inputCTS = null;
                string uid = UHWIDEngine.UID;
                // A case-insensitive match means the local machine is the caster, so no reader
                // page or request button is offered.
                bool isSelf = string.Equals(uid, data.UserUniqueId, StringComparison.OrdinalIgnoreCase);
                // The lookup runs with a default token, so unloading cannot cancel it.
                bool success = await System.Threading.Tasks.Task.Run(() => { return MagocastUtils.TryFindCaster(data.ServerUrl, data.Identifier, default); });
                if (!success)
                {
                    return null;
                }
                if (isSelf)
                {
                    content = new Control { Name = "content", Style = listBoxItem.TryFindResource("SelfCast") as Style };
                    canDrawOver = false;
                }
                else
                {
                    // The trailing backslash is trimmed so exactly one separator precedes the file
                    // name; identifier and server are escaped, so an identifier "a b" becomes
                    // name=a%20b.
                    content = new WebBrowserControl
                    {
                        Name = "content",
                        Address = string.Concat(FileUtils.GetAbsolutePath("{AppFolder}").TrimEnd('\\'), "\\magocastreader.html?name=", Uri.EscapeUriString(data.Identifier), "&server=", Uri.EscapeUriString(data.ServerUrl)),
                        Browsable = false
                    };
                }
                // Both ready signals go through this one action to complete tcs with true.
                Action initialize = () => tcs.TrySetResult(true);
                EventHandler browserInitialized = null;
                RoutedEventHandler controlLoaded = null;
                EventHandler<bool> editableChanged = null;
                EventHandler<bool> editableChanged2 = null;

                void OnBrowserInitialized(object sx, EventArgs ex)
                {
                    initialize();
                }

                void OnControlLoaded(object sx, RoutedEventArgs ex)
                {
                    initialize();
                }

                // Any earlier forwarding session is cancelled and disposed first, so setting
                // editable to true twice doesn't attach the input handlers twice; a new session
                // starts only when editable is true.
                void OnEditableChanged(object sx, bool editable)
                {
                    inputCTS?.TryCancel();
                    inputCTS?.Dispose();
                    if (editable)
                    {
                        AddInputEventsSender(content, data.UserUniqueId, (inputCTS = new CancellationTokenSource()).Token);
                    }
                }

                // Detaches every handler attached below and runs removeTools to clear the popup
                // button. It cancels the pending request and input forwarding, and it completes
                // tcs with false so a caller still waiting gets null.
                void OnFrameworkElementUnloaded(object sx, RoutedEventArgs ex)
                {
                    if (content is WebBrowserControl)
                    {
                        ((WebBrowserControl)content).BrowserInitialized -= browserInitialized;
                    }
                    content.Loaded -= controlLoaded;
                    inkPageElement.EditableChanged -= editableChanged;
                    if (editableChanged2 != null)
                    {
                        inkPageElement.EditableChanged -= editableChanged2;
                        editableChanged2 = null;
                    }
                    Messenger.Default.UnregisterAction(content);
                    initializeTools = null;
                    Action local = removeTools;
                    if (local != null)
                    {
                        local();
                    }
                    askCTS?.TryCancel();
                    askCTS?.Dispose();
                    inputCTS?.TryCancel();
                    inputCTS?.Dispose();
                    tcs.TrySetResult(false);
                }

                // Called with the element's popup menu. For a viewer it puts a request button into
                // the "CustomButtons" slot, and in every case it sets removeTools to undo this
                // when the popup closes or the content unloads.
                void InitializeTools(PopupMenu popupElement)
                {
                    if (popupElement == null || popupElement.IsDisposed())
                        return;
                    EventHandler closed = (sx, ex) => removeTools?.Invoke();
                    popupElement.Closed += closed;
                    ContentControl customButtons = popupElement.FindRecursiveChildByName<ContentControl>("CustomButtons", 1000);
                    if (!isSelf)
                    {
                        ButtonEx editButton = new ButtonEx { Style = popupElement.TryFindResource("MagoCastBrowseButtonStyle") as Style };
                        // If an earlier request is still pending, the new button starts disabled
                        // and is re-enabled when that request is cancelled or times out.
                        if (askCTS != null && !askCTS.IsCancellationRequested)
                        {
                            editButton.IsEnabled = false;
                            askCTS.Token.Register(() => editButton.IsEnabled = true, true);
                        }
                        // Hit testing stays off during the 250 ms delay. Any earlier
                        // "AppServerOnRemoveUserInputRights" handler is dropped before a new
                        // request. Exceptions are swallowed, and the popup closes in every case.
                        editButton.Click += async (sx, ex) =>
                        {
                            try
                            {
                                editButton.IsHitTestVisible = false;
                                // Captured on the UI thread so the Messenger callbacks registered
                                // below post their changes back to it.
                                SynchronizationContext context = SynchronizationContext.Current;
                                await System.Threading.Tasks.Task.Delay(250);
                                Messenger.Default.UnregisterAction(content, "AppServerOnRemoveUserInputRights");
                                // Runs when rights are granted. Cancelling askCTS re-enables the
                                // button through its registered callback. A revoke handler is
                                // registered that turns Editable off. The editableChanged2 handler
                                // keeps the button disabled while editing and detaches itself when
                                // editing ends; it is attached before Editable is set so it sees
                                // that change.
                                Action onSuccess = () =>
                                {
                                    askCTS?.TryCancel();
                                    askCTS?.Dispose();
                                    Messenger.Default.RegisterAction(content, "AppServerOnRemoveUserInputRights", new Action(() =>
                                    {
                                        if (context == null) { return; }
                                        context.Post((d) => inkPageElement.Editable = false, null);
                                    }));
                                    if (editableChanged2 != null)
                                    {
                                        inkPageElement.EditableChanged -= editableChanged2;
                                        editableChanged2 = null;
                                    }
                                    editableChanged2 = (sx2, editable) =>
                                    {
                                        if (editable)
                                        {
                                            editButton.IsEnabled = false;
                                        }
                                        else
                                        {
                                            editButton.IsEnabled = true;
                                            inkPageElement.EditableChanged -= editableChanged2;
                                            editableChanged2 = null;
                                        }
                                    };
                                    inkPageElement.EditableChanged += editableChanged2;
                                    inkPageElement.Editable = true;
                                };
                                askCTS?.TryCancel();
                                askCTS?.Dispose();
                                askCTS = new CancellationTokenSource();
                                // After 10000 ms (10 seconds) the token cancels. That re-enables
                                // the button, and in AskUserInputRights it removes the waiting
                                // control and the grant handler.
                                askCTS.CancelAfter(10000);
                                var cancel = askCTS.Token;
                                editButton.IsEnabled = false;
                                cancel.Register(() => editButton.IsEnabled = true, true);
                                AskUserInputRights(content, data.UserUniqueId, cancel, onSuccess);
                            }
                            catch
                            {
                            }
                            finally
                            {
                                editButton.IsHitTestVisible = true;
                                popupElement.Close();
                            }
                        };
                        customButtons.Content = editButton;
                    }
                    removeTools = () =>
                    {
                        Messenger.Default.UnregisterAction(popupElement);
                        popupElement.Closed -= closed;
                        customButtons.Content = null;
                    };
                }

                browserInitialized = OnBrowserInitialized;
                controlLoaded = OnControlLoaded;
                editableChanged = OnEditableChanged;
                RoutedEventHandler unloaded = OnFrameworkElementUnloaded;
                initializeTools = InitializeTools;
                if (content is WebBrowserControl)
                {
                    ((WebBrowserControl)content).BrowserInitialized += browserInitialized;
                }
                else
                {
                    content.Loaded += controlLoaded;
                }
                inkPageElement.EditableChanged += editableChanged;
                content.InsertRouteEventHandler("Unloaded", unloaded, 0);
                Initialize(listBoxItem, page, size, total, 0.4, () =>
                {
                    listBoxItem.Dispatcher.InvokeAsync(() => { container?.Children.Add(content); }, DispatcherPriority.Background);
                });
                bool loaded = await tcs.Task;
                return loaded ? content : null;
            }
            catch (Exception exception)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(exception);
                return null;
            }
        }

        /// <summary>
        /// Sends "AppAskUserInputRights" with the caster's id and shows a "WaitingCnt" control in
        /// the nearest Grid ancestor, reusing one if present. It then registers a grant handler
        /// that posts onSuccess to the caller's context unless the request was cancelled.
        /// </summary>
        private void AskUserInputRights(FrameworkElement content, string userUniqueId, CancellationToken cancel, Action onSuccess)
        {
            SynchronizationContext context = SynchronizationContext.Current;
            Messenger.Default.NotifyAsync("AppAskUserInputRights", userUniqueId).Forget(true);
            Panel grid = content.FindRecursiveParent<Grid>(null);
            Control waiting = grid.FindRecursiveChildByName<Control>("WaitingCnt", 1000);
            if (waiting == null)
            {
                grid.Children.Add(waiting = new Control { Name = "WaitingCnt", Style = content.TryFindResource("WaitingUserInput") as Style });
            }
            Messenger.Default.RegisterAction(content, "AppServerOnGiveUserInputRights", new Action(() =>
            {
                if (cancel.IsCancellationRequested)
                    return;
                // Without a captured context, onSuccess is never run.
                if (context == null)
                {
                    return;
                }
                context.Post((d) =>
                {
                    onSuccess?.Invoke();
                }, null);
            }));
            // This runs on timeout, on a new click, on success (onSuccess cancels askCTS) and on
            // unload; with the last argument true it runs on the captured context.
            cancel.Register(() => { waiting?.Unload(); Messenger.Default.UnregisterAction(content, "AppServerOnGiveUserInputRights"); }, true);
        }

        /// <summary>
        /// Forwards touches on content and keys anywhere in its window to Messenger, tagged with
        /// the user id, until cancel is signalled. Nothing is attached when content is null or not
        /// in a window.
        /// </summary>
        private void AddInputEventsSender(FrameworkElement content, string userUniqueId, CancellationToken cancel)
        {
            if (content == null)
            {
                return;
            }
            EventHandler<TouchEventArgs> previewInputUp = null;
            EventHandler<TouchEventArgs> previewInputDown = null;
            EventHandler<TouchEventArgs> previewInputMove = null;
            Window window = Window.GetWindow(content);
            if (window == null)
            {
                return;
            }
            KeyEventHandler previewKeyDown = null;
            KeyEventHandler previewKeyUp = null;
            // Ids of touch devices pressed on content; moves are sent only for these, and the
            // window-level up handler stays attached while any remain.
            HashSet<int> downs = new HashSet<int>();
            // Release is watched on the window, so a finger lifted outside content still sends
            // false. With two fingers down, downs is {1,2}; lifting 1 leaves one and the handler
            // stays, while lifting 2 empties it and the handler detaches.
            previewInputUp = (sx, ex) =>
            {
                int id = ex.Device.GetId();
                if (downs.Contains(id))
                {
                    downs.Remove(id);
                    Point position = ex.GetPosition(content);
                    Messenger.Default.NotifyAsync("AppSetInput", userUniqueId, ex.Device.GetId(), position, false).Forget(true);
                    ex.Handled = true;
                }
                if (downs.Count <= 0)
                {
                    window.PreviewTouchUp -= previewInputUp;
                }
            };
            // A repeated down for a tracked id is ignored. Removing before adding keeps exactly
            // one up handler, however many fingers are down.
            previewInputDown = (sx, ex) =>
            {
                int id = ex.Device.GetId();
                if (downs.Contains(id))
                {
                    return;
                }
                downs.Add(id);
                Point position = ex.GetPosition(content);
                Messenger.Default.NotifyAsync("AppSetInput", userUniqueId, id, position, true).Forget(true);
                if (window != null)
                {
                    window.PreviewTouchUp -= previewInputUp;
                    window.PreviewTouchUp += previewInputUp;
                }
                ex.Handled = true;
            };
            previewInputMove = (sx, ex) =>
            {
                int id = ex.Device.GetId();
                if (!downs.Contains(id))
                {
                    return;
                }
                Point position = ex.GetPosition(content);
                Messenger.Default.NotifyAsync("AppSetInput", userUniqueId, id, position, true).Forget(true);
                ex.Handled = true;
            };
            // Key events send the key name and a pressed flag but are not marked handled, so the
            // window still processes them locally.
            previewKeyDown = (sx, ex) =>
            {
                Messenger.Default.NotifyAsync("AppSetKey", userUniqueId, ex.Key.ToString(), true).Forget(true);
            };
            previewKeyUp = (sx, ex) =>
            {
                Messenger.Default.NotifyAsync("AppSetKey", userUniqueId, ex.Key.ToString(), false).Forget(true);
            };
            content.PreviewTouchDown += previewInputDown;
            content.PreviewTouchMove += previewInputMove;
            window.PreviewKeyDown += previewKeyDown;
            window.PreviewKeyUp += previewKeyUp;
            // Detaches all five handlers; if the token is already cancelled, the callback runs at
            // once.
            cancel.Register(() =>
            {
                content.PreviewTouchDown -= previewInputDown;
                content.PreviewTouchMove -= previewInputMove;
                window.PreviewTouchUp -= previewInputUp;
                window.PreviewKeyDown -= previewKeyDown;
                window.PreviewKeyUp -= previewKeyUp;
            });
        }

    }
}
