/*
 * Hosts the marker calibration view as a window and exposes four dependency properties (point
 * index, sensor position, sensor template, move permission) that XAML can bind or style. The close
 * button handler turns off hit testing on MyWindow, waits a quarter second, then closes unless
 * closing is already under way.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using DravoVo.Utils;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for MarkerCalibrationWindow.xaml
    /// </summary>
    public partial class MarkerCalibrationWindow : BaseWindow
    {
		#region Dependency Properties

		/// <summary>
		/// Registered without metadata, so PointIndex reads 0 until something sets it.
		/// </summary>
		public static readonly DependencyProperty PointIndexProperty = DependencyProperty.Register(
		"PointIndex", typeof(int), typeof(MarkerCalibrationWindow));

		public int PointIndex
		{
		    get { return (int)GetValue(PointIndexProperty); }
			set { this.SetValue(PointIndexProperty, value); }
		}

		public static readonly DependencyProperty SensorPositionProperty = DependencyProperty.Register(
		    "SensorPosition", typeof(int), typeof(MarkerCalibrationWindow));

        public int SensorPosition
		{
		    get { return (int)GetValue(SensorPositionProperty); }
		    set { SetValue(SensorPositionProperty, value); }
        }
        /// <summary>
        /// With no metadata given, SensorTemplate stays null until a template is assigned.
        /// </summary>
        public static readonly DependencyProperty SensorTemplateProperty = DependencyProperty.Register(
		    "SensorTemplate", typeof(ControlTemplate), typeof(MarkerCalibrationWindow));

        public ControlTemplate SensorTemplate
        {
		    get { return (ControlTemplate)GetValue(SensorTemplateProperty); }
		    set { SetValue(SensorTemplateProperty, value); }
        }

		
		public bool AllowMoveSensor
        {
		    get { return (bool)this.GetValue(AllowMoveSensorProperty); }
		    set { this.SetValue(AllowMoveSensorProperty, value); }
        }
		
		/// <summary>
		/// Dependecy property for AllowMoveSensor
		/// </summary>
		public static readonly DependencyProperty AllowMoveSensorProperty = DependencyProperty.Register(
			"AllowMoveSensor", typeof(bool), typeof(MarkerCalibrationWindow));

		#endregion // Dependency Properties

        public MarkerCalibrationWindow()
        {
            InitializeComponent();
        }

  
        private async void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            // Turning off hit testing first stops further clicks during the delay from starting a
            // second close.
            MyWindow.IsHitTestVisible = false;
            await Task.Delay(250);
            // Checked after the await, because closing may have begun during the 250 ms wait.
            if (!isClosing)
		        this.TryClose();
        }
    }
}
