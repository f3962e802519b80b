/*
 * Adds a key, a name and integer-keyed stroke lists to the inherited element state.
 */
using System.Collections.Generic;

namespace SOLRITRA.Core.Entities
{
    public class ElementInfo : ElementState
    {
        public string Key { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Starts null, because the constructor creates no dictionary.
        /// </summary>
        public Dictionary<int, List<SimpleStroke>> Strokes { get; set; }

        public ElementInfo() : base() { }
    }
}
