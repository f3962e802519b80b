/*
 * Defines serializable meeting content. ServerMeetingElement holds one element's identity, layout,
 * strokes and view state. ShortStrokeData and PointF form a compact JSON stroke, where Newtonsoft
 * attributes rename properties to short keys and a custom converter writes the point list.
 */
using System;
using System.Collections.Generic;
using System.Windows;


namespace SOLRITRA.Core.Entities
{
    public class ServerMeetingElement 
    {
        public Guid MeetingId { get; set; }
        public Guid FileId { get; set; }
        public Guid PdfFileId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Each int key owns its own stroke list. The dictionary stays null until assigned.
        /// </summary>
        public Dictionary<int, List<SimpleStroke>> Strokes { get; set; }
        public Transformation2D ManipulationData { get; set; }
        public Size ContainerSize { get; set; }
        public Size Size { get; set; }
        public int ZIndex { get; set; }
        public string State { get; set; }
        public int CurrentIndex { get; set; }
        public bool InFullscreen { get; set; }
    }

    public class ShortStrokeData
    {
        [Newtonsoft.Json.JsonProperty(PropertyName = "Id")]
        public string UID { get; set; }

        [Newtonsoft.Json.JsonConverter(typeof(ListOfPointFConverter))]
        [Newtonsoft.Json.JsonProperty(PropertyName = "P")]
        public List<PointF> Points { get; set; }
        /// <summary>
        /// Despite its name, this is a WPF Size holding only width and height.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "R")]
        public Size Rect { get; set; }
        [Newtonsoft.Json.JsonProperty(PropertyName = "S")]
        public short State { get; set; }
        [Newtonsoft.Json.JsonProperty(PropertyName = "M")]
        public short Mode { get; set; }
        [Newtonsoft.Json.JsonProperty(PropertyName = "D")]
        public Size DrawSize { get; set; }
        [Newtonsoft.Json.JsonProperty(PropertyName = "C")]
        public System.Windows.Media.Color DrawColor { get; set; }
        [Newtonsoft.Json.JsonProperty(PropertyName = "T")]
        public string Tag { get; set; }
    }

    /// <summary>
    /// As a struct, an item read from Points is a copy, so a point must be replaced whole.
    /// </summary>
    public struct PointF
    {
        public double X { get; set; }
        public double Y { get; set; }
        /// <summary>
        /// Inside a PointF, "P" means pressure and does not clash with the stroke's "P" because the
        /// two sit in different JSON objects.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "P")]
        public float PressureFactor { get; set; }
    }


}
