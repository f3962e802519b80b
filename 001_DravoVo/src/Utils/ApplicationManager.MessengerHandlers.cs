/*
 * Subscribes the application manager to messenger topics and runs its startup resets. The
 * registered closures share two pieces of state: the captured lastDesktopMenuType, used by the
 * show and hide desktop menu topics, and the lastSendVariables collection. The variable-update
 * topic stores the current drawing color names in lastSendVariables and turns the templated phrase
 * commands in the voice dictionary into concrete ones. A drawing color change asks for a
 * recognizer restart only when the new name differs from the stored one. CommonDataStartup clears
 * drawing, meeting and temp data, applies screen settings and sets defaults that depend on
 * customization and client mode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DravoVo.Utils
{
    public partial class ApplicationManager : JsonSetting
    {
        private void RegisterMessengerHandlers()
        {
            try
            {
                // Remembers which desktop menu to restore on the next show; None means nothing has
                // been remembered yet.
                DesktopMenuType lastDesktopMenuType = DesktopMenuType.None;

                Messenger.Default.Register(this, () =>
                {
                    // Tool windows are closed before the recap dialog is requested with the
                    // argument 1.
                    Messenger.Default.Notify("AppCloseAllToolsWindow");
                    Messenger.Default.NotifyAsync("AppShowRecapDialog", 1).Forget(true);
                }, "AppLowsenWordRecognized");

                Messenger.Default.Register(this, (object module, string propertyName, object propertyValue) =>
                {
                    // Only culture changes raised by VoiceManager are mirrored here; other modules
                    // and properties on this topic are ignored.
                    if (module is VoiceManager && propertyName == nameof(VoiceManager.CurrentCulture))
                    {
                        CurrentCulture = (CultureInfo)propertyValue;
                    }
                }, "AppModulePropertyChanged");

                Messenger.Default.Register(this, () => RunInContextAsync(() =>
                {
                    // Keys match the DrawingColorN property names so the property-changed handler
                    // below can compare a new color against the last one stored.
                    lastSendVariables.AddOrUpdate("DrawingColor1", DrawingColor1.Name, null);
                    lastSendVariables.AddOrUpdate("DrawingColor2", DrawingColor2.Name, null);
                    lastSendVariables.AddOrUpdate("DrawingColor3", DrawingColor3.Name, null);
                    lastSendVariables.AddOrUpdate("DrawingColor4", DrawingColor4.Name, null);
                    lastSendVariables.AddOrUpdate("DrawingColor5", DrawingColor5.Name, null);
                    lastSendVariables.AddOrUpdate("DrawingColor6", DrawingColor6.Name, null);

                    // With no dictionary loaded, nothing is rewritten, though the color names
                    // above are still stored.
                    VoiceManager.Default.Dictionary?.DoWrite(writeCollection =>
                    {
                        foreach (KeyValuePair<string, string> variable in lastSendVariables)
                        {
                            // Concrete commands generated earlier for this key are removed first,
                            // so repeated updates do not pile up copies. ToList takes a snapshot
                            // so the collection can be changed inside the loop.
                            foreach (var phraseCommand in writeCollection.Where(item => item.Command == variable.Key && !item.IsVariable).ToList())
                            {
                                writeCollection.Remove(phraseCommand);
                            }

                            // Variable templates stay in the collection, and each one produces a
                            // fresh concrete clone with IsVariable left at its default.
                            foreach (PhraseCommand phraseCommand in writeCollection.Where(item => item.Command == variable.Key && item.IsVariable).ToList())
                            {
                                // A null stored value is treated as empty, so "{0}" disappears
                                // from the clone's text.
                                string replacedValue = variable.Value ?? "";

                                // A field that starts with "{" gets the value title-cased, and any
                                // other field gets it lowercased. Response is always lowercased.
                                // Example: value "Red" turns Phrase "{0} pen" into "Red pen" and
                                // Phrase "use {0}" into "use red".
                                PhraseCommand phraseCommandClone = new PhraseCommand()
                                {
                                    Command = phraseCommand.Command,
                                    Phrase = phraseCommand.Phrase.Replace("{0}", phraseCommand.Phrase.StartsWith("{") ? replacedValue.ToTitleCase(TitleCase.First) : replacedValue.ToLower()),
                                    PhraseLabel = phraseCommand.PhraseLabel.Replace("{0}", phraseCommand.PhraseLabel.StartsWith("{") ? replacedValue.ToTitleCase(TitleCase.First) : replacedValue.ToLower()),
                                    Response = phraseCommand.Response.Replace("{0}", replacedValue.ToLower()),
                                    ResponseLabel = phraseCommand.ResponseLabel.Replace("{0}", phraseCommand.ResponseLabel.StartsWith("{") ? replacedValue.ToTitleCase(TitleCase.First) : replacedValue.ToLower()),
                                    Description = phraseCommand.Description.Replace("{0}", phraseCommand.Description.StartsWith("{") ? replacedValue.ToTitleCase(TitleCase.First) : replacedValue.ToLower()),
                                    Index = phraseCommand.Index,
                                    IsHidden = phraseCommand.IsHidden,
                                };

                                writeCollection.Add(phraseCommandClone);
                            }
                        }
                    });
                }), "AppSpeechRecognizerUpdateVariables");

                Messenger.Default.Register(this, (object module, string propertyName, object propertyValue) =>
                {
                    // Only property changes raised by this manager itself are handled.
                    if (module == this)
                    {
                        bool writeVariableAndRestartRecognize = false;

                        // Matches every property whose name begins with DrawingColor, and expects
                        // the value to be a DrawingColor.
                        if (propertyName.StartsWith(nameof(DrawingColor)))
                        {
                            string variableValue = ((DrawingColor)propertyValue).Name;
                            writeVariableAndRestartRecognize = true;

                            // The name is compared without regard to case. Example: if "Red" is
                            // stored and the new name is "red", no restart is requested. If the
                            // key is missing, a restart is requested.
                            if (lastSendVariables.TryGetValue(propertyName, out string oldVariableValue) &&
                                string.Equals(oldVariableValue, variableValue, StringComparison.OrdinalIgnoreCase))
                            {
                                writeVariableAndRestartRecognize = false;
                            }
                        }

                        if (writeVariableAndRestartRecognize)
                        {
                            Messenger.Default.Notify("AppSpeechRecognizerRestart");
                        }
                    }
                }, "AppModulePropertyChanged");

                Messenger.Default.Register(this, () =>
                {
                    RunInContext(() =>
                    {
                        HideDesktop = false;
                    });
                }, "AppShowHighMenu");

                Messenger.Default.Register(this, () =>
                {
                    RunInContext(() =>
                    {
                        HideDesktop = true;
                    });
                }, "AppHideHighMenu");

                Messenger.Default.Register(this, () =>
                {
                    RunInContext(() =>
                    {
                        // The first show, before any hide has recorded a type, falls back to the
                        // round menu.
                        if (lastDesktopMenuType == DesktopMenuType.None)
                        {
                            lastDesktopMenuType = DesktopMenuType.RoundMenu;
                        }

                        DesktopMenuType = lastDesktopMenuType;
                    });
                }, "AppShowDesktopMenu");

                Messenger.Default.Register(this, () =>
                {
                    RunInContext(() =>
                    {
                        // The type is remembered only while a menu is visible, so hiding twice
                        // does not overwrite it with None.
                        if (DesktopMenuType != DesktopMenuType.None)
                        {
                            lastDesktopMenuType = DesktopMenuType;
                            DesktopMenuType = DesktopMenuType.None;
                        }
                    });
                }, "AppHideDesktopMenu");
            }
            catch
            {

            }
        }

        /// <summary>
        /// Resets per-session state, then applies screen settings, with populated passed to the
        /// async variant.
        /// </summary>
        public async Task CommonDataStartup(bool populated)
        {
            DrawingMode = DrawingMode.None;
            // Clears the app-named folder under the system temp directory left from earlier runs.
            FileUtils.TryDelete(Path.Combine(Path.GetTempPath(), App.Current.OwnerCustomizations.AppName), 2000, false);
            CurrentMeeting = null;

            await DeleteOldMeetingFoldersAsync();

            // Because of ConfigureAwait(false), the code after this await may run off the original
            // synchronization context.
            await SetScreenSettingsAsync(populated).ConfigureAwait(false);

            SetScreenSettings();

            CheckSkypeAvailability();
            CheckChromeAvailability();

            // Without the EnableSOLRITRA customisation the calendar service is always forced to
            // Exchange.
            if (!App.Current.OwnerCustomizations.EnableSOLRITRA)
            {
                CalendarServiceType = CalendarServiceType.Microsoft_Exchange;
            }

            // Client instances always turn off the planned-meeting popup and desktop writing,
            // overriding any earlier values.
            if (App.Current.IsClient)
            {
                ShowPopupStartPlannedMeeting = false;
                EnableDesktopWriting = false;
            }
        }
    }
}
