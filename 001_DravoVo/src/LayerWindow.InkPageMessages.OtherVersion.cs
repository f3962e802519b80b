/*
 * Handles ink page commands that arrive as JsonObject payloads: creating, updating, clearing and
 * deleting pages, applying stroke and line data, showing page elements and opening web links. Most
 * handlers return quietly when the payload is not a JsonObject or the page key is blank. Every
 * handler that works on a page key prefixes internalStartString before looking the page up. Add
 * and update read the same seven positional fields and apply the same background rule: a colour
 * wins over an image and also sets the page size from the meeting layout. Each handler catches its
 * own exceptions and logs only the message, except the web browser handler, which drops them.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using Newtonsoft.Json;
using Remago.SOLRITRA.Connectors.Entities.Media;
using DravoVo.Utils;

namespace DravoVo
{
    public partial class LayerWindow// WhiteBoard_Actions.xaml.cs
    {
        /// <summary>
        /// Create Ink Page
        /// </summary>
        /// <param name="paramData">The command parameter.</param>
        private void AppInkPageAdd(object paramData)
        {
            try
            {
                JsonObject paramObj = paramData as JsonObject;
                if (paramObj == null)
                    return;

                // Fields are read by position: 0 key, 1 background image path, 2 background
                // colour, 3 draw tool, 4 limited user id, 5 grid type, 6 grid id.
                string strPageKey = paramObj.GetValueByKey<string>("", 0);
                if (string.IsNullOrWhiteSpace(strPageKey))
                    return;

                string strBackImagePath = paramObj.GetValueByKey<string>("", 1);
                string strBackgroundColor = paramObj.GetValueByKey<string>("", 2);
                DrawAnnotateTool nDrawTool = (DrawAnnotateTool)paramObj.GetValueByKey<int>(0, 3);
                int nLimiteUserId = paramObj.GetValueByKey<int>(0, 4);
                DrawingGridType nGridType = (DrawingGridType)paramObj.GetValueByKey<int>(0, 5);
                int nGridId = paramObj.GetValueByKey<int>(0, 6);

                InkPage page = GetStateInkPage(string.Concat(internalStartString, strPageKey), true);
                // The page is queued in pendingStateList before the settings below are applied, so
                // the queued instance is the one those settings change.
                pendingStateList.Add(page);

                // A tool value of -1 keeps the page's current tool; any other value, including 0,
                // replaces it.
                if (nDrawTool != (DrawAnnotateTool)(-1))
                    page.DrawAnnotateTool = nDrawTool;
                // Both branches leave MultiPainterId equal to nLimiteUserId, so a 0 overwrites any
                // earlier id.
                if (nLimiteUserId != 0)
                    page.MultiPainterId = nLimiteUserId;
                else
                    page.MultiPainterId = 0;
                // -1 leaves the grid type, and below it the grid id, as they are.
                if (nGridType != (DrawingGridType)(-1))
                    page.GridType = nGridType;
                if (nGridId != (-1))
                    page.GridId = nGridId;

                // Background priority: a non-blank colour sets both the brush and the size
                // (1920×1080 in landscape, 1080×1920 otherwise). Failing that, a blank image path
                // makes the page transparent. Otherwise only BackgroundFileUrl is set and the
                // brush is left as it was.
                if (strBackgroundColor != null && !string.IsNullOrWhiteSpace(strBackgroundColor))
                {
                    page.Background = ColorUtils.StringToBrush(strBackgroundColor);
                    if (ApplicationManager.Default.CurrentMeeting.Layout == Layout.Landscape)
                    {
                        page.Size = new Size(1920, 1080);
                    }
                    else
                    {
                        page.Size = new Size(1080, 1920);
                    }
                }
                else if (strBackImagePath == null || string.IsNullOrWhiteSpace(strBackImagePath))
                    page.Background = Brushes.Transparent;
                else
                    page.BackgroundFileUrl = strBackImagePath;
            }
            catch (Exception ex)
            {
                // Only the message is logged; a page already queued in pendingStateList stays
                // queued even if a later step threw.
                HRLog.Error(ex.Message);
            }
        }

        /// <summary>
        /// Ink Page Clear Board
        /// </summary>
        /// <param name="paramData">The command parameter.</param>
        private void AppInkPageClear(object paramData)
        {
            // Clears through ClearPencil with no key and ignores paramData, unlike
            // AppInkPageClearByID, which targets one prefixed key.
            ClearPencil();
        }

        /// <summary>
        /// Ink Page Clear Board
        /// </summary>
        /// <param name="paramData">The command parameter.</param>
        private void AppInkPageClearByID(object paramData)
        {
            try
            {
                JsonObject paramObj = paramData as JsonObject;
                if (paramObj == null)
                    return;

                string strPageKey = paramObj.GetValueByKey<string>("", 0);
                if (string.IsNullOrWhiteSpace(strPageKey))
                    return;

                // The raw key is prefixed the same way pages are stored, so key "p1" becomes
                // internalStartString + "p1".
                ClearPencil(string.Concat(internalStartString, strPageKey));
            }
            catch (Exception ex)
            {
                HRLog.Error(ex.Message);
            }
        }

        /// <summary>
        /// Ink Page Strokes Data
        /// </summary>
        /// <param name="paramData">The param object.</param>
        private void AppInkPageStrokesData(object paramData)
        {
            try
            {
                JsonObject paramObj = paramData as JsonObject;
                if (paramObj == null)
                    return;

                // Unlike the positional handlers, this payload is read by field name: pageIndex,
                // pageKey, painter, type, and the data field that matches the type.
                int nPageIndex = paramObj.GetValueByKey<int>(0, "pageIndex");
                string strPageKey = paramObj.GetValueByKey<string>("", "pageKey");
                int nPainter = paramObj.GetValueByKey<int>(0, "painter");
                string type = paramObj.GetValueByKey<string>("", "type");

                // get InkPage fro Identity Id
                this.FlushStateToStroke();
                // Pending state is flushed to strokes first so the lookup sees current pages. The
                // page is read straight from StateHolder and never created here, so an unknown key
                // ends the handler.
                var page = this._daudio.StateHolder.ContainsKey(string.Concat(internalStartString, strPageKey)) ? this._daudio.StateHolder[string.Concat(internalStartString, strPageKey)] : null;
                if (page == null)
                    return;

                // A painter of 0 leaves the page's painter unchanged.
                if (nPainter != 0)
                    page.Painter = nPainter;

                if (type != null)
                {
                    switch (type)
                    {
                        case "strokesData":
                            string strStrokesData = paramObj.GetValueByKey<string>("", "strokesData");
                            // A null strokesData clears the page; an empty string still goes to
                            // SetSVGData.
                            if (strStrokesData == null)
                                page.SetClear();
                            else
                            {
                                // The SVG text is applied to the page through a view model, and a
                                // copy is then saved to disk.
                                new InkPageViewModel(page).SetSVGData(strStrokesData, nPainter);

                                var service = ApplicationManager.Default.Service<DataSyncService>();
                                if (service != null && page != null)
                                {
                                    // The file name is the page key with "/" turned into "_" plus
                                    // ".svg", so key "a/b" gives "a_b.svg" inside PageSVGsFolder.
                                    var svgPath = Path.Combine(service.PageSVGsFolder, (page.Key.Replace("/", "_") + ".svg"));
                                    // Write failures are swallowed, so a disk error does not undo
                                    // the stroke update already applied.
                                    try
                                    {
                                        using (var file = new StreamWriter(svgPath))
                                        {
                                            file.WriteLine(strStrokesData);
                                            file.Close();
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            break;
                        case "strokeData":
                            string strtString = paramObj.GetValueByKey<string>("", "data");
                            // The "data" field carries one stroke as JSON, which Json.NET
                            // deserializes into StrokeData.
                            StrokeData value = JsonConvert.DeserializeObject<StrokeData>(strtString);
                            page.OnStrokeData(value);
                            break;
                        case "drawLine":
                            ///////////Uscreen0,66t274,366
                            string strLines = paramObj.GetValueByKey<string>("", "linesData");
                            // Commands are separated by "->", and each starts with a one-character
                            // operator followed by its data; "t274,366->t280,370" gives two
                            // commands.
                            string[] commands = strLines.Split(new string[] { DrawingAccess.RotateOperator }, StringSplitOptions.None);

                            foreach (string command in commands)
                            {
                                char ch = command[0];
                                // For "t274,366", ch is 't' and drawData is "274,366".
                                string drawData = command.Substring(1);

                                if (ch.ToString().Equals(DrawingAccess.DrawingStartOperator))
                                {
                                    /*
                                     * When the starting thread arrives, it is painted on a new page background.
                                     * 
                                     */
                                    if (!string.IsNullOrEmpty(Painter) && Painter.Equals(nPainter.ToString()))
                                    {
                                        this.RedrawBackImage(page.BackgroundFileUrl);
                                        this.RedrawBoardGrid(page.Background, page.GridType);
                                    }
                                    else
                                    {
                                        Painter = nPainter.ToString();

                                        if (page.Identity == CurrentWhiteboardPageKey)
                                            this.RedrawBackImage(page.BackgroundFileUrl);
                                        if (page.Identity == CurrentWhiteboardPageKey)
                                            this.RedrawBoardGrid(page.Background, page.GridType);
                                    }

                                    if (!drawData.Equals(string.Empty))
                                    {
                                        string[] xydata = drawData.Split(',');
                                        if (xydata != null && xydata.Length == 2)
                                        {
                                            float x = float.Parse(xydata[0]);
                                            float y = float.Parse(xydata[1]);
                                            HRLog.Debug(string.Format("InkPage[{0}]:lines.Pos=> x:{1},y:{2}", strPageKey, x, y));
                                            page.DrawPoint(x, y);
                                        }
                                    }
                                }
                                else if (ch.ToString().Equals(DrawingAccess.DrawLineOperator))
                                {
                                    // A "t" command adds one point: "274,366" parses to x 274 and
                                    // y 366 for DrawPoint, and data that does not split into
                                    // exactly two parts is skipped.
                                    string[] f = drawData.Split(',');
                                    if (f != null && f.Length == 2)
                                    {
                                        float x = float.Parse(f[0]);
                                        float y = float.Parse(f[1]);
                                        HRLog.Debug(string.Format("InkPage[{0}]:lines.Pos=> x:{1},y:{2}", strPageKey, x, y));
                                        page.DrawPoint(x, y);
                                    }
                                }
                                else if (ch.ToString().Equals(DrawingAccess.DrawingEndOperator))
                                {
                                    page.DrawPoint();
                                }
                            }
                            break;
                        case "color":
                            var color = paramObj.GetValueByKey<string>("", "color");
                            var backgroundColor = DravoVo.Utils.ColorUtils.StringToColor(color);
                            // Invoke runs the assignment on the window's dispatcher thread and
                            // waits for it to finish, because PageBackground belongs to the UI.
                            this.Dispatcher.Invoke(new Action(delegate
                            {
                                this.PageBackground = new SolidColorBrush(backgroundColor);
                            }));
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                HRLog.Error(ex.Message);
            }
        }

        /// <summary>
        /// Ink Page Delete
        /// </summary>
        /// <param name="paramData">The command parameter.</param>
        private void AppInkPageDelete(object paramData)
        {
            try
            {
                JsonObject paramObj = paramData as JsonObject;
                if (paramObj == null)
                    return;

                string strPageKey = paramObj.GetValueByKey<string>("", 0);
                if (string.IsNullOrWhiteSpace(strPageKey))
                    return;

                // The lookup uses the prefixed key, and the result feeds the SVG file name below.
                var page = GetStateInkPage(string.Concat(internalStartString, strPageKey));

                var service = ApplicationManager.Default.Service<DataSyncService>();
                if (service != null && page != null)
                {
                    // Uses the same naming rule as the save in the strokes handler, so the file
                    // written there is the one removed here; a missing file or failed delete is
                    // ignored.
                    var svgPath = Path.Combine(service.PageSVGsFolder, (page.Key.Replace("/", "_") + ".svg"));
                    try
                    {
                        File.Delete(svgPath);
                    }
                    catch
                    {
                    }
                }

                // The page is then removed by its raw, unprefixed key.
                DeleteStateInkPage(new ObservableCollection<string> { strPageKey }, true);
            }
            catch (Exception ex)
            {
                HRLog.Error(ex.Message);
            }
        }

        /// <summary>
        /// Ink Page Update
        /// </summary>
        /// <param name="paramData">The command parameter.</param>
        private void AppInkPageUpdate(object paramData)
        {
            try
            {
                JsonObject paramObj = paramData as JsonObject;
                if (paramObj == null)
                    return;

                string strPageKey = paramObj.GetValueByKey<string>("", 0);
                if (string.IsNullOrWhiteSpace(strPageKey))
                    return;
                string strBackImagePath = paramObj.GetValueByKey<string>("", 1);
                string strBackgroundColor = paramObj.GetValueByKey<string>("", 2);
                DrawAnnotateTool nDrawTool = (DrawAnnotateTool)paramObj.GetValueByKey<int>(0, 3);
                int nLimiteUserId = paramObj.GetValueByKey<int>(0, 4);
                DrawingGridType nGridType = (DrawingGridType)paramObj.GetValueByKey<int>(0, 5);
                int nGridId = paramObj.GetValueByKey<int>(0, 6);


                var page = GetStateInkPage(string.Concat(internalStartString, strPageKey));
                AppPageColorChanged(page);

                // When the lookup yields no page, the update stops here without applying any
                // field.
                if (page == null)
                    return;

                // Field handling matches AppInkPageAdd: -1 keeps the tool, grid type and grid id,
                // and 0 overwrites MultiPainterId.
                if (nDrawTool != (DrawAnnotateTool)(-1))
                    page.DrawAnnotateTool = nDrawTool;
                if (nLimiteUserId != 0)
                    page.MultiPainterId = nLimiteUserId;
                else
                    page.MultiPainterId = 0;
                if (nGridType != (DrawingGridType)(-1))
                    page.GridType = nGridType;
                if (nGridId != (-1))
                    page.GridId = nGridId;

                // Same priority as in AppInkPageAdd: a colour sets the brush and the layout size,
                // a blank image path gives transparent, and otherwise only BackgroundFileUrl
                // changes.
                if (strBackgroundColor != null && !string.IsNullOrWhiteSpace(strBackgroundColor))
                {
                    page.Background = ColorUtils.StringToBrush(strBackgroundColor);

                    if (ApplicationManager.Default.CurrentMeeting.Layout == Layout.Landscape)
                    {
                        page.Size = new Size(1920, 1080);
                    }
                    else
                    {
                        page.Size = new Size(1080, 1920);
                    }
                }
                else if (strBackImagePath == null || string.IsNullOrWhiteSpace(strBackImagePath))
                    page.Background = Brushes.Transparent;
                else
                    page.BackgroundFileUrl = strBackImagePath;
            }
            catch (Exception ex)
            {
                HRLog.Error(ex.Message);
            }
        }

        /// <summary>
        /// Ink Page Element Show
        /// </summary>
        /// <param name="paramData">The command parameter.</param>
        private void AppInkPageElementShow(object paramData)
        {
            try
            {
                JsonObject paramObj = paramData as JsonObject;
                if (paramObj == null)
                    return;

                // Position 0 is the page key and position 1 the file path.
                string strPageKey = paramObj.GetValueByKey<string>("", 0); //id
                string fileName = paramObj.GetValueByKey<string>("", 1); //fileName

                var page = GetStateInkPage(string.Concat(internalStartString, strPageKey));
                if (page == null)
                    return;

                // The page background is cleared to transparent before any element is added.
                page.Background = Brushes.Transparent;

                string type = paramObj.GetValueByKey<string>("", "type");
                // Element kinds by type: "commandSignLang" 200×80, "cmdButton" 80×80, "cmdQRCode"
                // 100×100 and "cmdWarning" 70×70, all placed at (0,0); any other type, including a
                // blank one, reads the file as element JSON.
                if (type != null && type == "commandSignLang")
                    AddShareFile(fileName, new Size(200, 80), new Point(0, 0), 0, "signLanguageState", "JustifyState", "");
                else
                {
                    if (type != "cmdButton")
                    {
                        // For the QR and warning cases, the size argument is measured from the
                        // file at a configured path (cmd.qrcode.image or cmd.warning.icon), not
                        // from fileName.
                        if (type != "cmdQRCode")
                        {
                            if (type != "cmdWarning")
                            {
                                // The file is read whole and decoded as UTF-8, and CreateElements
                                // then builds elements from that JSON.
                                byte[] data = System.IO.File.ReadAllBytes(fileName);
                                string elementJson = Encoding.UTF8.GetString(data);
                                page.CreateElements(elementJson);
                            }
                            else
                                AddShareFile(fileName, new Size(70, 70), new Point(0, 0), FileUtils.GetFileSize(AppConfigurations.getConfigValue("cmd.warning.icon")),
                                    "cmdWarning", "JustifyState", "");
                        }
                        else
                            AddShareFile(fileName, new Size(100, 100), new Point(0, 0), FileUtils.GetFileSize(AppConfigurations.getConfigValue("cmd.qrcode.image")),
                                      "cmdQRCode", "JustifyState", "");
                    }
                    else
                        AddShareFile(fileName, new Size(80, 80), new Point(0, 0), 0,
                            "cmdButton", "JustifyState");
                }
            }
            catch (Exception ex)
            {
                HRLog.Error(ex.Message);
            }
        }

        /// <summary>
        /// Ink Page Element Browser
        /// </summary>
        /// <param name="paramData">The command parameter.</param>
        private void AppInkPageElementWebBrowser(object paramData)
        {
            try
            {
                JsonObject paramObj = paramData as JsonObject;
                if (paramObj == null)
                    return;

                // Position 0 is the page key; position 1 holds "<verb> <url>".
                string strPageTitle = paramObj.GetValueByKey<string>("", 0);

                var page = GetStateInkPage(string.Concat(internalStartString, strPageTitle));
                if (page == null)
                    return;

                string event_type = paramObj.GetValueByKey<string>("", 1);
                if (event_type != null)
                {
                    // Splitting on single spaces must yield exactly two parts, so a URL that
                    // contains a space is ignored without a log; "show a b" gives three parts.
                    string[] event_url_array = event_type.Split(' ');
                    if (event_url_array.Length == 2)
                    {
                        string strUrl = event_url_array[1];
                        if (string.IsNullOrWhiteSpace(strUrl))
                            return;

                        if (event_url_array[0] == "show")
                            AddShareFile(strUrl);
                        else if (event_url_array[0] == "ext_browser")
                        {
                            Uri browserUri;
                            if (!Uri.TryCreate(strUrl, UriKind.Absolute, out browserUri) ||
                                (browserUri.Scheme != Uri.UriSchemeHttp && browserUri.Scheme != Uri.UriSchemeHttps))
                                return;
                            // IExplore.exe is started with the parsed URI's absolute form.
                            System.Diagnostics.Process.Start("IExplore.exe", browserUri.AbsoluteUri);
                        }
                        else
                        {
                            HRLog.Debug("HRAT-LAW-026-001-002:\t" + "Type Arrgument Wrong");
                            return;
                        }
                    }
                }
                else
                {
                    HRLog.Debug("HRAT-LAW-026-001-001:\t" + "Web Browser Type and Link is null");
                    return;
                }
            }
            catch (Exception ex)
            {
                // Exceptions here are dropped without logging, unlike in the other handlers.
                return;
            }
        }
    }
}
