/*
 * Holds one launcher tile's settings (name, colours, icon key, command and voice phrases) as an
 * observable object that Newtonsoft.Json can save and reload with its identity Key intact. Each
 * setter ignores an unchanged value, stores the new one and raises change notifications, including
 * ones for the derived Icon and brush properties. Every notification is also forwarded through
 * Messenger under "AppLauncherItemPropertyChanged" with the item, the property name and its
 * current value. Run invokes an optional in-process callback, then sends Command as a Messenger
 * message carrying CommandValue and CommandParameter. Equality rests only on Key.
 */
using Newtonsoft.Json;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace DravoVo.Utils
{
    public class LauncherItem : ObservableObject
    {
        /// <summary>
        /// Identity of the item, fixed at construction and the only input to Equals and
        /// GetHashCode.
        /// </summary>
        private readonly Guid _key;
        private int _position;
        private string _name;
        private string _iconKey;
        private LauncherIcon _icon;
        private string _background;
        private string _command;
        private string _commandValue;
        private string _commandParameter;
        private Action _commandBeforeAction;
        private string _voiceCommand;
        private string _voiceResponse;
        private string _foreground;

        /// <summary>
        /// A newly created item gets a fresh random Key.
        /// </summary>
        public LauncherItem()
        {
            _key = Guid.NewGuid();
        }

        /// <summary>
        /// Newtonsoft.Json calls this constructor on load and binds the saved Key by parameter
        /// name. Key has no setter, so this is the only way to restore it.
        /// </summary>
        [JsonConstructor]
        public LauncherItem(Guid key)
        {
            _key = key;
        }

        public override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);

            // Looks up the changed property by name, ignoring case, and reads it through its
            // getter, so "BackgroundBrush" delivers the freshly converted brush. A name with no
            // matching property gives a null value rather than an error.
            PropertyInfo propertyInfo = GetType().GetProperty(propertyName, BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
            var propertyValue = propertyInfo?.GetValue(this);
            Messenger.Default.Notify("AppLauncherItemPropertyChanged", this, propertyName, propertyValue);
        }

        public Guid Key
        {
            get { return _key; }
        }

        public int Position
        {
            get { return _position; }
            set
            {
                if (_position != value)
                {
                    _position = value;
                    OnPropertyChanged("Position");
                }
            }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                if (_name == value)
                    return;

                _name = value;
                OnPropertyChanged("Name");
            }
        }

        public string IconKey
        {
            get { return _iconKey; }
            set
            {
                // String.Equals here compares ordinally and treats two nulls as equal.
                if (String.Equals(_iconKey, value))
                    return;
                else
                {
                    _iconKey = value;
                    OnPropertyChanged("IconKey");
                }

                // A null or empty key stops before the lookup, so Icon keeps whatever it held and
                // no Icon change is raised.
                if (string.IsNullOrEmpty(_iconKey))
                    return;

                // _icon is passed as an out argument, so the lookup overwrites it even when the
                // key is missing, but Icon is announced only on a hit. The JSON loader also goes
                // through this setter, so a reloaded item rebuilds its icon from IconKey.
                if (LauncherManager.Default.Icons.TryGetValue(IconKey, out _icon))
                    OnPropertyChanged("Icon");
            }
        }

        /// <summary>
        /// Not saved; it is derived from IconKey.
        /// </summary>
        [JsonIgnore]
        public LauncherIcon Icon
        {
            get { return _icon; }
        }

        /// <summary>
        /// Recomputed from the Background string on every read.
        /// </summary>
        [JsonIgnore]
        public SolidColorBrush BackgroundBrush
        {
            get { return Converter.ToColorBrush(this.Background); }
        }

        [JsonIgnore]
        public SolidColorBrush ForegroundBrush
        {
            get { return Converter.ToColorBrush(this.Foreground); }
        }

        public string Background
        {
            get { return _background; }
            set
            {
                if (String.Equals(_background, value))
                    return;

                _background = value;
                OnPropertyChanged("Background");
                // Raised so that bindings and Messenger listeners re-read the derived brush.
                OnPropertyChanged("BackgroundBrush");
            }
        }

        public string Command
        {
            get { return _command; }
            set
            {
                if (String.Equals(_command, value))
                    return;

                _command = value;
                OnPropertyChanged("Command");
            }
        }

        public string CommandValue
        {
            get { return _commandValue; }
            set
            {
                if (String.Equals(_commandValue, value))
                    return;

                _commandValue = value;
                OnPropertyChanged("CommandValue");
            }
        }

        public string CommandParameter
        {
            get { return _commandParameter; }
            set
            {
                if (String.Equals(_commandParameter, value))
                    return;

                _commandParameter = value;
                OnPropertyChanged("CommandParameter");
            }
        }

        /// <summary>
        /// A delegate cannot be serialized, so it is left out of JSON and must be set again at
        /// runtime. Setting it raises no notification.
        /// </summary>
        [JsonIgnore]
        public Action CommandBeforeAction
        {
            get { return _commandBeforeAction; }
            set { _commandBeforeAction = value; }
        }

        public string VoiceCommand
        {
            get { return _voiceCommand; }
            set
            {
                if (String.Equals(_voiceCommand, value))
                    return;

                _voiceCommand = value;
                OnPropertyChanged("VoiceCommand");
            }
        }

        public string VoiceResponse
        {
            get { return _voiceResponse; }
            set
            {
                if (String.Equals(_voiceResponse, value))
                    return;

                _voiceResponse = value;
                OnPropertyChanged("VoiceResponse");
            }
        }

        public string Foreground
        {
            get { return _foreground; }
            set
            {
                if (String.Equals(_foreground, value))
                    return;

                _foreground = value;
                OnPropertyChanged("Foreground");
                OnPropertyChanged("ForegroundBrush");
            }
        }

        public override bool Equals(object obj)
        {
            if (!(obj is LauncherItem))
                return false;

            // Equality goes through the hash of the Key string, so two instances with the same Key
            // compare equal whatever their other fields hold. One example is an item loaded from
            // JSON and another held in a list.
            return ((LauncherItem)obj).GetHashCode() == this.GetHashCode();
        }

        public bool Equals(LauncherItem obj)
        {
            if (obj == null)
                return false;

            return this.GetHashCode() == obj.GetHashCode();
        }

        public override int GetHashCode()
        {
            // Hashes the string "Key:" followed by the Guid, so the result depends only on Key.
            return String.Format("Key:{0}", this.Key).GetHashCode();
        }

        public void Run()
        {
            // The callback runs before the Command check, so it fires even for items with no
            // Command.
            if (CommandBeforeAction != null)
                CommandBeforeAction();

            if (String.IsNullOrEmpty(this.Command))
                return;
            // Command serves as the message name. CommandValue and CommandParameter may be null
            // and are passed as they stand.
            Messenger.Default.Notify(this.Command, this.CommandValue, this.CommandParameter);
        }
    }
}
