/*
 * Holds one web result as plain data: link, thumbnail link, name, title, subtitle, description,
 * pixel width and height, and result type. Every property reads and writes its own backing field
 * with no validation or change notification.
 */
using System;
using System.Windows;
using System.Web;
using System.Security.Cryptography;
using System.Windows.Controls;
using DravoVo.Utils;

namespace DravoVo
{
    public class WebResult
    {
        private string link;
        private string thumbnailLink;
        private string name;
        private string title;
        private string subTitle;
        private string description;
        private int width;
        private int height;
        private WebResultType type;


        public string ThumbnailLink
        {
            get { return thumbnailLink; }
            set { thumbnailLink = value; }
        }

        public string Link
        {
            get { return link; }
            set { link = value; }
        }
        /// <summary>
        /// Built afresh from Width and Height on every read, so it always reflects the latest
        /// values; a new result gives 0 by 0, and a negative Width or Height makes the
        /// System.Windows.Size constructor throw.
        /// </summary>
        public Size Size
        {
            get { return new Size(Width, Height); }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string Title
        {
            get { return title; }
            set { title = value; }
        }

        public string SubTitle
        {
            get { return subTitle; }
            set { subTitle = value; }
        }

        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        public int Width
        {
            get { return width; }
            set { width = value; }
        }

        public int Height
        {
            get { return height; }
            set { height = value; }
        }

        public WebResultType Type
        {
            get { return type; }
            set { type = value; }
        }

        /// <summary>
        /// Leaves every string null, both dimensions 0 and Type at its default, so callers must
        /// fill the properties in themselves.
        /// </summary>
        public WebResult()
        {
        }
    }
}
