/*
 * Connects to a marker or Bluetooth-pen sensor, turns each coordinate sample into a point
 * normalized to a calibrated drawing area, and publishes the result through the Marker property
 * and the MarkerChanged event. Start copies the stored settings into locals, picks a device model
 * from the sensor type, then finds and connects the device. It attaches a data handler that the
 * handler closures share with the calibration routine. Calibration is reached through
 * OpenCalibrationCommand and the internalSetCalibration event: it swaps the data handler for a
 * two-point capture that rewrites the drawing area, then swaps it back. Start blocks until the
 * device disconnects or the token is cancelled, and always clears Marker on the way out.
 */
using System;
using Newtonsoft.Json;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading;

namespace DravoVo.Utils
{
    /// <summary>
    /// Marker 좌표 정보를 제공한다.
    /// </summary>
    public class MarkerManager : StartableModuleBase
    {
        [JsonIgnore]
        public override bool IsAvailable
        {
            get { return true; }
        }

        /// <summary>
        /// 현재 마커 정보.
        /// </summary>
        [JsonIgnore]
        public ObservableMarker Marker
        {
            get
            {
                return _marker;
            }
            // Moves the NormalizedPointChanged subscription from the old marker to the new one, so
            // only the current marker's in-place moves are relayed. Nothing is raised when
            // object.Equals finds the values equal, so assigning null over null stays silent.
            private set
            {
                if (!object.Equals(_marker, value))
                {
                    if (_marker != null)
                    {
                        _marker.NormalizedPointChanged -= new EventHandler<EventArgs>(OnMarkerNormalizedPointChanged);
                    }

                    _marker = value;

                    if (_marker != null)
                    {
                        _marker.NormalizedPointChanged += new EventHandler<EventArgs>(OnMarkerNormalizedPointChanged);
                    }

                    this.OnPropertyChanged("Marker");

                    var handler = this.MarkerChanged;
                    if (handler != null)
                    {
                        handler(this, EventArgs.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// 마커 정보가 바뀌었음을 알린다.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnMarkerNormalizedPointChanged(object sender, EventArgs e)
        {
            // Relays a point change inside the current marker as MarkerChanged, so subscribers
            // learn of replacements and in-place moves through a single event. Copying the
            // delegate first means the call cannot hit null if the last subscriber leaves between
            // the check and the call.
            var handler = this.MarkerChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Marker 센서의 장치명
        /// </summary>
        public string DeviceId
        {
            get
            {
                return _DeviceId;
            }

            set
            {
                // Uses ordinal string comparison, in which two nulls are equal, so an unchanged id
                // returns without a notification.
                if (!String.Equals(_DeviceId, value))
                {
                    _DeviceId = value;
                }
                else
                {
                    return;
                }

                this.OnPropertyChanged("DrawingArea");
            }
        }

        /// <summary>
        /// 캔버스 영역
        /// </summary>
        public Rect DrawingArea
        {
            get
            {
                return _drawingArea;
            }
            set
            {
                // Rect.Equals treats Rect.Empty as equal to Rect.Empty, so repeated resets to
                // Empty raise nothing.
                if(!Rect.Equals(_drawingArea, value))
                {
                    _drawingArea = value;
                }
                else
                {
                    return;
                }

                this.OnPropertyChanged("DrawingArea");
            }
        }

        /// <summary>
        /// 센서 위치
        /// </summary>
        public int SensorPosition
        {
            get
            {
                return _sensorPosition;
            }
            set
            {
                if(!object.Equals(_sensorPosition, value))
                {
                    _sensorPosition = value;
                }
                else
                {
                    return;
                }

                this.OnPropertyChanged("SensorPosition");
            }
        }

        /// <summary>
        /// 펜 글씨 두께
        /// </summary>
        public double StrokeWidth
        {
            get
            {
                return _strokeWidth;
            }
            set
            {
                // The raw value is compared before clamping and stored clamped to the range 0.1 to
                // 100.0. For example, 250 is stored as 100 and 0 as 0.1.
                if (!object.Equals(_strokeWidth, value))
                {
                    _strokeWidth = Math.Max(0.1, Math.Min(100.0, value));
                }
                else
                {
                    return;
                }

                this.OnPropertyChanged("StrokeWidth");
            }
        }

        /// <summary>
        /// 센서 타입.
        /// </summary>
        public ILSensorType SensorType
        {
            get
            {
                return _SensorType;
            }
            set
            {
                if (_SensorType != value)
                {
                    _SensorType = value;
                }
                else
                {
                    return;
                }

                this.OnPropertyChanged("SensorType");

                // Only after initialization does a type change clear the stored device id and
                // drawing area. A later Start then sees an empty area and reports the sensor as
                // not calibrated.
                if (this.isInitialized)
                {
                    this.DeviceId = null;
                    this.DrawingArea = Rect.Empty;

                    // 재시작이 필요함을 설정한다.
                    this.SetRestartRequiredIfStarted();
                }
            }
        }

        /// <summary>
        /// The instance is built lazily in PublicationOnly mode, so threads racing on first access
        /// may each run the factory while one result is kept.
        /// </summary>
        private static readonly ResetLazy<MarkerManager> defaultInstance = new ResetLazy<MarkerManager>(() => new MarkerManager(), System.Threading.LazyThreadSafetyMode.PublicationOnly, null);

        /// <summary>
        /// 기본 Marker 관리자 인스턴스이다.
        /// </summary>
        public static MarkerManager Default
        {
            get
            {
                return defaultInstance.Value;
            }
        }

        /// <summary>
        /// 이미 생성된 <see cref="Default"/> 인스턴스를 초기화하여 다음 접근 시 새로 생성되도록 한다.
        /// </summary>
        public static void Revitalize()
        {
            // Discards an existing instance so that the next Default access builds a new one;
            // nothing is called on the discarded instance here.
            if (defaultInstance.IsValueCreated)
            {
                defaultInstance.Reset();
            }
        }

        /// <summary>
        /// Default 인스턴스가 이미 생성되었는지 알아본다.
        /// 내부 기능을 보호하기 위해 강제로 인스턴스를 생성하지는 않는다.
        /// </summary>
        /// <returns></returns>
        public static bool IsDefaultCreated()
        {
            // Reading IsValueCreated does not run the factory.
            return defaultInstance.IsValueCreated;
        }

        /// <summary>
        /// 현재 서버가 켜진 상태에서 서버의 기능을 시작한다.
        /// </summary>
        /// <param name="token">취소된 경우 종료해야 함.</param>
        /// <param name="moduleStarted">정상 시작되었는지 알림.</param>
        protected override void Start(CancellationToken token, Observable<bool> moduleStarted)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            // This id tags the "starting" alert; the same id is logged again with an empty message
            // on a successful start and in finally, pairing those entries with the alert.
            var initGuid = Guid.NewGuid();

            try
            {
                this.AddLogDataAsync(LanguageDictionary.Default.GetValue("LoggerStartInit"), LogType.None);
                this.AddLogDataAsync(LanguageDictionary.Default.GetValue("LoggerStarting"), LogType.Alert, initGuid);

                // Runs when moduleStarted changes, which happens when the value is set to true
                // further below.
                moduleStarted.Register(val =>
                    {
                        if (val)
                        {
                            this.AddLogDataAsync(string.Empty, LogType.None, initGuid);
                            this.AddLogDataAsync(LanguageDictionary.Default.GetValue("LoggerMarkerActivated"), LogType.Info);
                        }
                    });

                var drawingArea = new Rect();
                var sensorPosition = 0;
                var sensorType = ILSensorType.MARKER_DONGLE;
                string defaultDeviceId = null;
                // Takes one snapshot of the settings; every handler below reads these locals.
                // Later property edits therefore do not reach a running session, apart from
                // calibration, which updates both the locals and the properties.
                this.RunInContext(() =>
                    {
                        defaultDeviceId = this.DeviceId;
                        sensorPosition = this.SensorPosition;
                        sensorType = this.SensorType;
                        drawingArea = this.DrawingArea;
                    });

                // 센서 타입에 따라 모델을 구성한다.
                var model = sensorType != ILSensorType.MARKER_DONGLE ? (ILMarker)new PenBle() : (ILMarker)new MarkerDongle();

                // Disposes the model when cancellation is requested; if the token is already
                // cancelled, CancellationToken runs the callback at once.
                token.Register(() =>
                    {
                        // 마커 장치를 해제한다.
                        model.Dispose();
                    });

                // 사용 가능한 마커를 탐색하고 접속한다.
                var deviceId = model.FindDevice(defaultDeviceId);

                // A cancellation during FindDevice ends Start here, and finally still clears the
                // alert and Marker.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                // An empty or null id leaves Start with an exception, after finally has run.
                if (String.IsNullOrEmpty(deviceId))
                {
                    throw new Exception(LanguageDictionary.Default.GetValue("LoggerMarkerStationNotFound"));
                }

                // Empty means no low-battery alert is showing; otherwise it holds the id of the
                // active alert.
                var lowBatteryGuid = Guid.Empty;

                // Records whether the drawing handler should be attached again when a calibration
                // dialog closes.
                var drawingAttached = false;

                // Holds the last normalized point that was published; it is reset to (0,0)
                // whenever the pen lifts.
                var lastSendPoint = new Point();

                // Restarted on PEN_DOWN samples and ticked on other drawn samples; its FPS is
                // copied into each published marker.
                var performanceCounter = new PerformanceCounter();

                // Forwards the model's log text (Item1) and type (Item2) until cancellation.
                model.LogMessage += (sx, ex) =>
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    this.AddLogDataAsync(ex.Item1, ex.Item2);
                };

                // 마커(통신 서버) 접속.
                model.Connect(deviceId);

                if (token.IsCancellationRequested)
                {
                    return;
                }

                // 장치 정보 변경
                sensorType = model.SensorType;

                // The handler is kept in a variable so calibration can detach and reattach this
                // exact delegate, since -= only removes a matching delegate. By this point
                // sensorType holds the type the model reported, not the stored setting.
                var defaultDataChanged = default(EventHandler<ILMarkerData>);
                defaultDataChanged = new EventHandler<ILMarkerData>((sx, data) =>
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    // Samples are skipped only when both width and height are at most 1;
                    // Rect.Empty qualifies because its size is negative infinity.
                    if (drawingArea.Width <= 1 && drawingArea.Height <= 1)
                    {
                        // 아직 설정이 안 된 상태라면 아예 좌표 이벤트를 처리하지 않는다.
                        // 감지되는 오류 건당 약 0.01초 소요 -> 감지되는 오류 누적 시 스케일 오류 야기 (EWS-577)
                        return;
                    }

                    // Stays null for pen-up, hover and low-battery samples, and publishing null
                    // clears the display.
                    var marker = default(ObservableMarker);

                    var dataStatus = (ILPenStatus)data.PenStatus;
                    var dataTiming = (ILPenTiming)data.PenTiming;

                    var pt = new Point(data.X, data.Y);

                    var endX = default(double);
                    var endY = default(double);
                    var markerSize = drawingArea.Size;

                    // 센서 위치에 따라 좌표를 정규화한다.
                    if (sensorPosition == 0 || sensorType == ILSensorType.PEN_BLE)
                    {
                        // Maps the top-left corner to (0,0) and the bottom-right corner to (1,1).
                        // For an area of (100,200,400,300), the point (300,350) gives (200/400,
                        // 150/300) = (0.5, 0.5). Points outside the area fall outside 0 to 1,
                        // because nothing is clamped.
                        endX = (pt.X - drawingArea.X) / drawingArea.Width;
                        endY = (pt.Y - drawingArea.Y) / drawingArea.Height;
                    }
                    else if (sensorPosition == 1)
                    {
                        // Rotates the axes and swaps the size. In the same area, (150,470) gives x
                        // = (500-470)/300 = 0.1 and y = (150-100)/400 = 0.125.
                        endX = (drawingArea.Bottom - pt.Y) / drawingArea.Height;
                        endY = (pt.X - drawingArea.X) / drawingArea.Width;
                        markerSize = new Size(drawingArea.Height, drawingArea.Width);
                    }
                    else if (sensorPosition == 2)
                    {
                        // Mirrors both axes. In the same area, (150,260) gives x = (500-150)/400 =
                        // 0.875 and y = (500-260)/300 = 0.8.
                        endX = (drawingArea.Right - pt.X) / drawingArea.Width;
                        endY = (drawingArea.Bottom - pt.Y) / drawingArea.Height;
                    }
                    else
                    {
                        // Covers every other position value, rotating the opposite way with the
                        // size swapped. In the same area, (150,260) gives x = (260-200)/300 = 0.2
                        // and y = (500-150)/400 = 0.875.
                        endX = -(drawingArea.Top - pt.Y) / drawingArea.Height;
                        endY = (drawingArea.Right - pt.X) / drawingArea.Width;
                        markerSize = new Size(drawingArea.Height, drawingArea.Width);
                    }

                    var normalizedPoint = new Point(endX, endY);

                    // The alert is raised once per low-battery run: the first LOW_BATTERY sample
                    // creates the id and logs it, and the first sample after that logs an empty
                    // message under the same id and clears it.
                    if (dataTiming == ILPenTiming.LOW_BATTERY)
                    {
                        // 배터리가 부족한 경우 알린다.
                        if (lowBatteryGuid == Guid.Empty)
                        {
                            lowBatteryGuid = Guid.NewGuid();
                            this.AddLogDataAsync(LanguageDictionary.Default.GetValue("LoggerMarkerLowBattery"), LogType.Alert, lowBatteryGuid);
                        }
                    }
                    else if (lowBatteryGuid != Guid.Empty)
                    {
                        this.AddLogDataAsync(string.Empty, LogType.Alert, lowBatteryGuid);
                        lowBatteryGuid = Guid.Empty;
                    }

                    // 펜이 떨어져 있거나 배터리가 부족한 경우 마커 표시 해제
                    if (dataTiming != ILPenTiming.LOW_BATTERY && dataTiming != ILPenTiming.PEN_UP && dataStatus != ILPenStatus.PEN_UP && dataStatus != ILPenStatus.PEN_HOVER)
                    {
                        // A marker is built only when the timing is neither LOW_BATTERY nor PEN_UP
                        // and the status is neither PEN_UP nor PEN_HOVER; its Type is the timing
                        // value cast across.
                        marker = new ObservableMarker()
                        {
                            Type = (ILMarkerType)dataTiming,
                            Point = pt,
                            Pressure = (int)data.P,
                            NormalizedPoint = normalizedPoint,
                            Size = markerSize,
                        };
                    }

                    // Resetting here stops the first point of the next stroke from being compared
                    // with the end of the previous stroke.
                    if (marker == null)
                    {
                        lastSendPoint = new Point();
                    }
                    else
                    {
                        if (dataStatus == ILPenStatus.PEN_DOWN)
                        {
                            performanceCounter.Start();
                        }
                        else
                        {
                            performanceCounter.Tick();
                        }

                        // 동일한 좌표값이 나올 경우 전송하지 않음.
                        if (normalizedPoint.X == lastSendPoint.X && normalizedPoint.Y == lastSendPoint.Y)
                        {
                            // The counter has already counted this sample, but an exact repeat of
                            // the last published point is not published again.
                            return;
                        }

                        lastSendPoint = normalizedPoint;

                        marker.FPS = performanceCounter.FPS;
                    }

                    // Publishes through the context with CancellationToken.None, so the assignment
                    // is not cancelled with the session. Null is sent on every lifted sample, and
                    // the Marker setter drops the repeats.
                    this.RunInContextAsync(() =>
                        {
                            this.Marker = marker;
                        }, CancellationToken.None).Forget(true);
                });

                // Assigning with = rather than += replaces the handler from any earlier Start.
                // Until this line runs, OnOpenCalibrationCommand finds no handler and does
                // nothing.
                this.internalSetCalibration = new EventHandler((sx, ex) =>
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    var winCal = default(MarkerCalibrationWindow);

                    this.RunInContext(() =>
                    {
                        // For PEN_BLE the window gets the pen template, position 1 and a fixed
                        // sensor; otherwise it gets the marker template and the current position.
                        // The owner is the first open SettingWindow, or null if there is none.
                        winCal = new MarkerCalibrationWindow();
                        winCal.SensorTemplate = sensorType == ILSensorType.PEN_BLE ? winCal.TryFindResource("PenTemplate") as ControlTemplate : winCal.TryFindResource("MarkerTemplate") as ControlTemplate;
                        winCal.SensorPosition = sensorType == ILSensorType.PEN_BLE ? 1 : sensorPosition;
                        winCal.AllowMoveSensor = sensorType == ILSensorType.PEN_BLE ? false : true; // 펜 블루투스 타입은 위치 무조건 단일로 고정시킨다.
                        winCal.Owner = ((System.Windows.Application.Current).Windows.Cast<System.Windows.Window>()
                            .Where(win => win is SettingWindow)
                            .Select(win => (SettingWindow)win).FirstOrDefault()) as Window;

                        // A separate registration is added for each calibration, so cancelling the
                        // session closes an open dialog.
                        token.Register(() =>
                        {
                            if (winCal != null)
                            {
                                winCal.TryClose();
                            }
                        });
                    });

                    // Capture state for the two corner presses; nClickIndex counts the presses
                    // already taken.
                    var ptStart = new System.Drawing.PointF();
                    var ptEnd = new System.Drawing.PointF();
                    var nClickIndex = 0;

                    var calibrationDataChanged = default(EventHandler<ILMarkerData>);
                    calibrationDataChanged = new EventHandler<ILMarkerData>((sx2, data2) =>
                    {
                        // Only samples with PenStatus 1 count as presses.
                        if (data2.PenStatus != 1) { return; }

                        // The first press stores the start corner and moves the dialog's
                        // PointIndex to 1.
                        if (nClickIndex <= 0)
                        {
                            ptStart.X = (float)data2.X;
                            ptStart.Y = (float)data2.Y;

                            nClickIndex++;

                            this.RunInContextAsync(() =>
                            {
                                winCal.PointIndex = nClickIndex;
                            }, CancellationToken.None).Forget(true);
                        }
                        else
                        {
                            ptEnd.X = (float)data2.X;
                            ptEnd.Y = (float)data2.Y;

                            // Rect(Point, Point) orders the corners itself, so (500,400) followed
                            // by (100,100) still gives X = 100, Y = 100, Width = 400, Height =
                            // 300.
                            drawingArea = new Rect(new Point(ptStart.X, ptStart.Y), new Point(ptEnd.X, ptEnd.Y));

                            this.AddLogDataAsync(LanguageDictionary.Default.GetValue("LoggerMarkerCalibrated"), LogType.None);

                            // Switches back to drawing at once. Removing both handlers before
                            // adding one keeps the drawing handler subscribed only once.
                            drawingAttached = true;
                            model.DataChanged -= calibrationDataChanged;
                            model.DataChanged -= defaultDataChanged;
                            model.DataChanged += defaultDataChanged;

                            // Reads the position chosen in the dialog into the shared local, then
                            // stores the properties; setting DialogResult closes the dialog.
                            this.RunInContextAsync(() =>
                            {
                                sensorPosition = winCal.SensorPosition;
                                this.SensorPosition = sensorPosition;
                                this.DrawingArea = drawingArea;
                                winCal.DialogResult = true;
                            }, CancellationToken.None).Forget(true);
                        }
                    });

                    // While the dialog is open, only the calibration handler receives samples.
                    model.DataChanged -= defaultDataChanged;
                    model.DataChanged -= calibrationDataChanged;
                    model.DataChanged += calibrationDataChanged;

                    // ShowDialog blocks this handler until the window closes, whether calibration
                    // finished, the user closed it, or cancellation closed it.
                    this.RunInContext(() =>
                    {
                        if (winCal != null)
                        {
                            winCal.ShowDialog();
                        }
                    });

                    // Calibration listening ends with the dialog; normal drawing is attached again
                    // when it was attached before or calibration completed.
                    model.DataChanged -= calibrationDataChanged;
                    model.DataChanged -= defaultDataChanged;
                    if (drawingAttached)
                    {
                        model.DataChanged += defaultDataChanged;
                    }
                });

                // Start waits on this until a disconnect or a cancellation sets it.
                var processAre = new AutoResetEvent(false);

                // Setting this triggers the activation log registered above.
                moduleStarted.Value = true;

                // The session counts as uncalibrated when a stored id differs from the device
                // found or the area is under 1 in either dimension. Rect.Empty qualifies, so
                // drawing stays detached until a calibration completes.
                if ((!String.IsNullOrEmpty(defaultDeviceId) && deviceId != defaultDeviceId) || drawingArea.Width < 1 || drawingArea.Height < 1)
                {
                    this.AddLogDataAsync(LanguageDictionary.Default.GetValue("LoggerMarkerNotCalibrated"), LogType.Alert);
                }
                else
                {
                    drawingAttached = true;
                    model.DataChanged += defaultDataChanged;
                }

                // The NewPage button is forwarded as an "AppNewPage" notification.
                model.ButtonEvent += (sx, buttonType) =>
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    if (buttonType == ILButtonType.NewPage)
                    {
                        Messenger.Default.Notify("AppNewPage");
                    }
                };
                // A disconnect logs an error and releases the wait so that Start returns.
                model.Disconnected += (sx, ex) =>
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    this.AddLogDataAsync(LanguageDictionary.Default.GetValue("LoggerMarkerDisconnected"), LogType.Error);

                    processAre.Set();
                };

                // SensorType is written before DeviceId. A type change clears the id and area and
                // marks a restart, and the found id is then stored again afterwards; the area
                // stays cleared.
                this.RunInContext(() =>
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    this.SensorType = sensorType;
                    this.DeviceId = deviceId;
                });

                // Cancellation releases the wait as well.
                token.Register(() =>
                {
                    // 대기 중인 작업을 종료한다.
                    processAre.Set();
                });

                // Blocks the calling thread for the whole session.
                processAre.WaitOne();
            }
            finally
            {
                // Runs on a normal return, an early return or an exception alike: it clears the
                // startup alert and publishes a null Marker.
                this.AddLogDataAsync(string.Empty, LogType.None, initGuid);
                RunInContextAsync(() => this.Marker = null, CancellationToken.None).Forget(true);
            }
        }

        #region 명령

        // 캔버스 설정 명령
        private RelayCommand _openCalibrationCommand;
        [JsonIgnore]
        public RelayCommand OpenCalibrationCommand
        {
            get
            {
                // The command is built on first access and reused after that.
                if (_openCalibrationCommand == null)
                    _openCalibrationCommand = new RelayCommand(OnOpenCalibrationCommand);

                return _openCalibrationCommand;
            }
        }
        private void OnOpenCalibrationCommand(object obj)
        {
            // Calibration needs a running session, because the handler and model exist only inside
            // Start.
            if (IsRunning == false)
            {
                PromptDialog.ShowAlert(null, LanguageDictionary.Default.GetValue("MarkerServerNotActive"), null);
                return;
            }

            var handler = this.internalSetCalibration;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        #endregion

        /// <summary>
        /// 켈리브레이션 동작 요청 시 호출되는 이벤트.
        /// </summary>
        private event EventHandler internalSetCalibration;

        /// <summary>
        /// Raised when Marker is replaced and when the current marker's normalized point changes.
        /// </summary>
        public event EventHandler<EventArgs> MarkerChanged;

        private ObservableMarker _marker;
        private string _DeviceId;
        private Rect _drawingArea;
        private int _sensorPosition;
        /// <summary>
        /// The default of 3.0 lies within the 0.1 to 100.0 clamp range.
        /// </summary>
        private double _strokeWidth = 3.0;
        private ILSensorType _SensorType;
    }
}
