/*
 * Holds one page's index, URL and size as a mutable value type; the constructor sets all three.
 */
using System;
using System.Windows;

namespace DravoVo
{
    public struct PageUrl
    {
        public int Index { get; set; }
        public string Url { get; set; }
        public Size Size { get; set; }

        public PageUrl(int index, string url, Size size)
        {
            Index = index;
            Url = url;
            Size = size;
        }
    }
}
