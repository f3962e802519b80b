/*
 * Holds one ink action as plain data: the list of strokes, the kind of action, and the key and
 * size of the source the strokes belong to.
 */
using System.Collections.Generic;
using System.Windows;

namespace DravoVo
{
    public class InkAction
    {
        private string sourceKey;
        private Size sourceSize;
        private List<SimpleStroke> strokes;
        private InkActionType actionType;

        public string SourceKey { get => sourceKey; set => sourceKey = value; }
        public Size SourceSize { get => sourceSize; set => sourceSize = value; }
        public List<SimpleStroke> Strokes { get => strokes; set => strokes = value; }
        public InkActionType ActionType { get => actionType; set => actionType = value; }
    }
}
