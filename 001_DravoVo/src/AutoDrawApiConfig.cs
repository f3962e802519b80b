/*
 * Builds the request body for a handwriting-recognition call from WPF ink strokes. The constructor
 * stores the endpoint and wraps the canvas size and converted stroke points in a Rootobject
 * holding one Request. Rootobject, Request and Writing_Guide give the request its shape, and
 * AutoDrawStencil is a separate two-string record.
 */
using System.Windows.Ink;
using System.Windows.Input;

namespace DravoVo
{
    public class AutoDrawApiConfig
    {
        public string API_ENDPOINT;

        public Rootobject RootObj;

        /// <summary>A recognition request for the strokes drawn on a canvas of the given height and width.</summary>
        public AutoDrawApiConfig(double height, double width, StrokeCollection strokes)
        {
            API_ENDPOINT = "https://inputtools.google.com/request?ime=handwriting&app=autodraw&dbg=1&cs=1&oe=UTF-8";
            RootObj = new Rootobject
            {
                requests = new[] { new Request { writing_guide = new Writing_Guide { width = width, height = height }, ink = BuildStrokesData(strokes) } }
            };
        }

        /// <summary>
        /// Each stroke becomes a 3×N array: row 0 holds X, row 1 holds Y and row 2 holds a
        /// generated timestamp.
        /// </summary>
        private double[][,] BuildStrokesData(StrokeCollection strokes)
        {
            var strokeData = new double[strokes.Count][,];
            var s = 0;
            {
                var pointData = new double[3, 0];
                var p = 0;
                // Timestamps start at 2 and rise by 5 per point across all strokes without
                // resetting, so two strokes of two points get 2, 7 and then 12, 17.
                var ts = 2;

                foreach (Stroke stroke in strokes)
                {
                    p = 0;
                    // A stroke with no stylus points yields a 3×0 array.
                    pointData = new double[3, stroke.StylusPoints.Count];
                    foreach (StylusPoint point in stroke.StylusPoints)
                    {
                        pointData[0, p] = point.X;
                        pointData[1, p] = point.Y;
                        pointData[2, p] = ts; ts += 5;
                        p++;
                    }

                    strokeData[s] = pointData;
                    s++;
                }
            }

            return strokeData;
        }
    }

    public class Rootobject
    {
        /// <summary>
        /// Nothing here sets this, so it keeps the default 0.
        /// </summary>
        public int input_type { get; set; }
        public Request[] requests { get; set; }
    }

    public class Request
    {
        public string language { get; set; }
        public Writing_Guide writing_guide { get; set; }
        public double[][,] ink { get; set; }

        public Request()
        {
            language = "autodraw";
        }
    }

    public class Writing_Guide
    {
        public double width { get; set; }
        public double height { get; set; }
    }

    public class AutoDrawStencil
    {
        public string src { get; set; }
        public string collection { get; set; }
    }
}
