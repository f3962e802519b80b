/*
 * Extends the cursor with a marker type, a size and a pressure, each raising a change notification
 * only when its value differs. Setting Type also chooses the brush held in Color. Because Color
 * has a private setter, it can change only by way of Type.
 */
using Artefact.Animation;
using Newtonsoft.Json.Linq;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DravoVo.Utils
{
    public class ObservableMarker : ObservableCursor
    {
        private ILMarkerType _type;
        public ILMarkerType Type
        {
            get { return _type; }
            set
            {
                if (Equals(_type, value))
                    return;

                _type = value;
                OnPropertyChanged("Type");

                // The brush is chosen after the Type notification, so listeners see Type change
                // before Color. For example, RED gives Brushes.Red, and any value without a case
                // gives Black.
                switch (_type)
                {
                    case ILMarkerType.GREEN:
                        Color = Brushes.Green;
                        break;
                    case ILMarkerType.YELLOW:
                        Color = Brushes.Yellow;
                        break;
                    case ILMarkerType.PURPLE:
                        Color = Brushes.Purple;
                        break;
                    case ILMarkerType.RED:
                        Color = Brushes.Red;
                        break;
                    case ILMarkerType.BLUE:
                        Color = Brushes.Blue;
                        break;
                    default:
                        Color = Brushes.Black;
                        break;
                }
            }
        }

        private Size _size;
        public Size Size
        {
            get { return _size; }
            set
            {
                // Size.Equals compares width and height, so an equal size raises no notification.
                if (Size.Equals(_size, value))
                    return;

                _size = value;
                OnPropertyChanged("Size");
            }
        }

        private int _pressure;
        public int Pressure
        {
            get { return _pressure; }
            set
            {
                if (_pressure == value)
                    return;

                _pressure = value;
                OnPropertyChanged("Pressure");
            }
        }

        private System.Windows.Media.SolidColorBrush _color;
        public System.Windows.Media.SolidColorBrush Color
        {
            get { return _color; }
            private set
            {
                // Assigning a brush that object.Equals considers equal to the current one raises
                // no Color notification.
                if (object.Equals(_color, value))
                    return;

                _color = value;
                OnPropertyChanged("Color");
            }
        }
    }
}
