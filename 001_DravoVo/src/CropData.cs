/*
 * Holds crop state: a starting matrix and stroke collection kept as plain properties, plus
 * IsAnalized and Angle, which raise change notifications only when their value really changes. The
 * empty LayerWindow declaration only fixes that partial class's base type.
 */
using System.Net.Http;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;

using Artefact.Animation;
using Newtonsoft.Json;

using DravoVo.Utils;

namespace DravoVo
{
    /// <summary>
    /// Lógica de interacción para LayerWindow.xaml
    /// </summary>
    public partial class LayerWindow : BaseWindow
    {
    }

    public class CropData : ObservableObject
    {
        public CropData()
        {
        }

        public Matrix StartMatrix { get; set; }
        public StrokeCollection StartStrokes { get; set; }

        private bool _IsAnalized;
        public bool IsAnalized
        {
            set
            {
                // Assigning the same value returns early, so listeners get no redundant
                // notifications.
                if (_IsAnalized == value)
                    return;

                _IsAnalized = value;
                OnPropertyChanged(nameof(IsAnalized));
            }
            get
            {
                return _IsAnalized;
            }
        }


        private double _Angle;
        public double Angle
        {
            get
            {
                return _Angle;
            }

            set
            {
                // Exact double comparison; any tiny difference still notifies.
                if (_Angle == value)
                    return;

                _Angle = value;
                OnPropertyChanged(nameof(Angle));
            }
        }
    }
}
