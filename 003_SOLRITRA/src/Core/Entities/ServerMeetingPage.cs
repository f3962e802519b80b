/*
 * Describes one meeting page: its meeting id, strokes, size, background, grid type, creation date,
 * thumbnail and background file ids, and named elements, held as plain settable properties.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace SOLRITRA.Core.Entities
{
    public class ServerMeetingPage
    {
        public Guid MeetingId
        {
            get;
            set;
        }
        /// <summary>
        /// No property has an initializer, so Strokes and Elements stay null until they are
        /// assigned.
        /// </summary>
        public List<SimpleStroke> Strokes
        {
            get;
            set;
        }
        /// <summary>
        /// This is the WPF System.Windows.Size, which holds a double width and height.
        /// </summary>
        public Size Size
        {
            get;
            set;
        }
        public string Background
        {
            get;
            set;
        }
        public int GridType
        {
            get;
            set;
        }

        public DateTimeOffset CreationDate
        {
            get;
            set;
        }
        public Guid ThumbFileId
        {
            get;
            set;
        }
        public Guid BackgroundFileId
        {
            get;
            set;
        }
        public Dictionary<string, ServerMeetingElement> Elements
        {
            get;
            set;
        }
    }
}
