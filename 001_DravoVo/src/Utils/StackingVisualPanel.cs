using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;

namespace DravoVo.Utils
{
    /// <summary>
    /// A panel whose PriorityVisuals, though shown elsewhere, count as inside it.
    /// </summary>
    public class StackingVisualPanel : Panel
    {
        public List<Visual> PriorityVisuals { get; } = new List<Visual>();
    }
}
