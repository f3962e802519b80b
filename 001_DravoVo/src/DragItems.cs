using System.Collections.Generic;
using System.Windows;

namespace DravoVo
{
    /// <summary>
    /// Items dragged out of a list, with the drop point in the window where they were dropped.
    /// </summary>
    public class DragItems
    {
        public Point Point { get; set; }

        public List<object> Items { get; set; }
    }
}
