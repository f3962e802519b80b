/*
 * Models voice commands as bindable entries whose setters raise change notifications only when a
 * value actually changes, with label getters falling back to the raw phrase or response. Read
 * builds the entries from an XML file, one per Phrase element, giving all phrases of a Command
 * element the same Index, hiding every phrase after the first and pausing those listed in
 * stopKeys. Find maps a recognizer's command tag and heard text back to one of those entries.
 * DetectedPhraseCommand adds recognition results to an entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace DravoVo.Utils
{
    public class PhraseCommand : ObservableObject
    {
        private int _index;
        private string _phrase;
        private string _phraseLabel;
        private string _response;
        private string _responseLabel;
        private string _description;
        private string _command;
        private string _commandParameter;
        private bool _isHidden;
        private bool _isPaused;

        public int Index
        {
            get { return _index; }
            set
            {
                if (_index == value) return;
                _index = value;
                OnPropertyChanged("Index");
            }
        }

        public string Phrase
        {
            get { return _phrase; }
            set
            {
                if (_phrase == value) return;
                _phrase = value;
                OnPropertyChanged("Phrase");
                // IsVariable is computed from Phrase and has no setter, so its notification has to
                // be raised here or bindings to it would go stale.
                OnPropertyChanged("IsVariable");
                // While no label is set, PhraseLabel reads through to Phrase, so its bindings are
                // refreshed too when the new phrase is not null.
                if (_phraseLabel == null && value != null) { OnPropertyChanged("PhraseLabel"); }
            }
        }

        public string PhraseLabel
        {
            // An explicit label wins; otherwise the phrase text itself is shown.
            get { return _phraseLabel ?? _phrase; }
            set
            {
                if (_phraseLabel == value) return;
                _phraseLabel = value;
                OnPropertyChanged("PhraseLabel");
            }
        }

        public string Response
        {
            get { return _response; }
            set
            {
                if (_response == value) return;
                _response = value;
                OnPropertyChanged("Response");
                // Same read-through as PhraseLabel: ResponseLabel mirrors Response until a label
                // of its own is set.
                if (_responseLabel == null && value != null) { OnPropertyChanged("ResponseLabel"); }
            }
        }

        public string ResponseLabel
        {
            get { return _responseLabel ?? _response; }
            set
            {
                if (_responseLabel == value) return;
                _responseLabel = value;
                OnPropertyChanged("ResponseLabel");
            }
        }

        public string Description
        {
            get { return _description; }
            set
            {
                if (_description == value) return;
                _description = value;
                OnPropertyChanged("Description");
            }
        }

        public string Command
        {
            get { return _command; }
            set
            {
                if (_command == value) return;
                _command = value;
                OnPropertyChanged("Command");
                // IsCustom is derived from Command, so it is notified alongside it.
                OnPropertyChanged("IsCustom");
            }
        }

        public string CommandParameter
        {
            get { return _commandParameter; }
            set
            {
                if (_commandParameter == value) return;
                _commandParameter = value;
                OnPropertyChanged("CommandParameter");
            }
        }

        public bool IsHidden
        {
            get { return _isHidden; }
            set
            {
                if (_isHidden == value) return;
                _isHidden = value;
                OnPropertyChanged("IsHidden");
            }
        }

        /// <summary>
        /// A command "Custom-Lights" gives true, "Lights" gives false, and a null command gives
        /// false; the prefix check is case-sensitive.
        /// </summary>
        public bool IsCustom => Command?.StartsWith("Custom-") ?? false;
        /// <summary>
        /// A phrase holding the "{0}" placeholder counts as variable, and Find never returns such
        /// entries.
        /// </summary>
        public bool IsVariable => Phrase?.Contains("{0}") ?? false;
        public bool IsPaused
        {
            get { return _isPaused; }
            set
            {
                if (_isPaused == value) return;
                _isPaused = value;
                OnPropertyChanged("IsPaused");
            }
        }

        /// <summary>
        /// The entry for a phrase the recognizer heard under a command tag; null when no entry
        /// has that command or its phrase is paused (in stopKeys).
        /// </summary>
        public static PhraseCommand Find(IEnumerable<PhraseCommand> dictionary, ICollection<string> stopKeys, string key, string text)
        {
            // Keeps literal phrases whose command tag matches while ignoring case, then puts an
            // exact phrase match first. OrderBy is stable, so with no exact match the first entry
            // in list order wins. With "lights on" and "turn on lights" both under "Lights", the
            // text "turn on lights" picks the second entry, while "something" picks the first.
            var command = dictionary
                .Where(item => !item.IsVariable && string.Equals(item.Command, key, StringComparison.OrdinalIgnoreCase))
                .OrderBy(item => string.Equals(item.Phrase, text, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .FirstOrDefault();

            if (command == null) return null;

            // The pause check applies only to the chosen entry, so a paused best match yields null
            // rather than falling back to another phrase of the same command.
            if (stopKeys != null && stopKeys.Contains(command.Phrase)) return null;

            return command;
        }

        /// <summary>
        /// The commands of a voice_commands file, one entry a phrase in the file's order; the
        /// phrases of one command share its Index. A phrase in stopKeys is paused. No file gives
        /// no commands.
        /// </summary>
        public static List<PhraseCommand> Read(string path, ICollection<string> stopKeys)
        {
            var commands = new List<PhraseCommand>();
            // Advances once per Command element rather than per phrase, which is why a command's
            // phrases share their Index.
            int index = 0;

            if (File.Exists(path))
            {
                XDocument xdoc = XDocument.Load(path);

                xdoc.Root.Elements("Command").ForEach(item =>
                {
                    // Counts phrases within one command. Every phrase after the first is hidden,
                    // so a command with three phrases gives IsHidden false, true, true unless its
                    // IsHidden element says true.
                    int i = 0;
                    foreach (var element in item.Element("Phrases").Elements("Phrase"))
                    {
                        // Each Command element needs Command and Phrases children. The other
                        // elements are optional and arrive as null, and Convert.ToBoolean treats a
                        // null IsHidden string as false.
                        commands.Add(new PhraseCommand
                        {
                            Index = index,
                            Phrase = element.Value,
                            PhraseLabel = item.Element("PhraseLabel")?.Value,
                            Description = item.Element("Description")?.Value,
                            Command = item.Element("Command").Value,
                            CommandParameter = (string)item.Element("CommandParameter")?.Value,
                            Response = item.Element("Response")?.Value,
                            ResponseLabel = (string)item.Element("ResponseLabel")?.Value,
                            IsHidden = Convert.ToBoolean((string)item.Element("IsHidden")?.Value) || i > 0,
                            IsPaused = stopKeys?.Contains(element.Value) ?? false
                        }
                        );

                        i++;
                    }

                    index++;
                });
            }

            // A missing file yields an empty list rather than an error.
            return commands;
        }
    }

    public class DetectedPhraseCommand : PhraseCommand
    {
        /// <summary>
        /// Unlike Status, the Confidence and Feedback setters raise no change notification, so
        /// bindings only see their values when the object is first read.
        /// </summary>
        private int _confidence;
        private DetectetionStatus _status;
        private CommandFeedback _feedback;

        public int Confidence
        {
            get => _confidence;
            set => _confidence = value;
        }

        public DetectetionStatus Status
        {
            get => _status;
            set
            {
                if (_status == value) return;
                _status = value;
                OnPropertyChanged("Status");
            }
        }

        public CommandFeedback Feedback
        {
            get => _feedback;
            set => _feedback = value;
        }
    }
}
