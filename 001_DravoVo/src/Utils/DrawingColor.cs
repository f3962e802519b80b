/*
 * Bindable named color stored as a hex string, with a brush derived from it for display; equality
 * compares hex and name together.
 */
using Newtonsoft.Json;
using System.Windows.Media;

namespace DravoVo.Utils
{
    public class DrawingColor : ObservableObject
    {
        #region Attributes

        private string _hexColor;
        private string _name;
        #endregion
        #region Properties
        public string HexColor 
        {
            get { return _hexColor; }
            // ColorBrush is computed from HexColor, so its change is raised here too.
            set { if (_hexColor != value) { _hexColor = value; OnPropertyChanged(nameof(HexColor)); OnPropertyChanged(nameof(ColorBrush)); } }
        }
        /// <summary>
        /// Rebuilt on every read and excluded from JSON; only HexColor and Name are serialized.
        /// </summary>
        [JsonIgnore]
        public SolidColorBrush ColorBrush => Converter.ToColorBrush(HexColor, Brushes.Black, false, true);
        public string Name { get { return _name; } set { if (_name != value) { _name = value; OnPropertyChanged(nameof(Name)); } } }


        public override bool Equals(object obj)
        {
            if(!(obj is DrawingColor)) return false;

            return ((DrawingColor)obj).GetHashCode() == GetHashCode();
        }

        public bool Equals(DrawingColor obj)
        {
            if (obj == null) return false;
            return GetHashCode() == obj.GetHashCode();
        }

        /// <summary>
        /// Both fields feed one string, e.g. "#FF0000:Red", whose hash both Equals overloads
        /// compare.
        /// </summary>
        public override int GetHashCode()
        {
            return $"{HexColor}:{Name}".GetHashCode();
        }
        #endregion
    }
}
