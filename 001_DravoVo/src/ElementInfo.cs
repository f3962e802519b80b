/*
 * Adds a key, a name and a dictionary of stroke lists keyed by int to the inherited element state.
 * It also derives a lower-cased file extension from the name.
 */
using System.Collections.Generic;
using System.IO;

namespace DravoVo
{
	public class ElementInfo : ElementState
	{
		private string m_Key;

		private string m_Name;

		private Dictionary<int, List<SimpleStroke>> m_Strokes;

		public string Key
		{
			get
			{
				return m_Key;
			}
			set
			{
				m_Key = value;
			}
		}

		public string Name
		{
			get
			{
				return m_Name;
			}
			set
			{
				m_Name = value;
			}
		}

		public Dictionary<int, List<SimpleStroke>> Strokes
		{
			get
			{
				return m_Strokes;
			}
			set
			{
				m_Strokes = value;
			}
		}

		/// <summary>
		/// Path.GetExtension keeps the leading dot, so "Report.PDF" gives ".pdf" and a name without
		/// a dot gives an empty string. A null name returns null here, and ToLower then throws.
		/// </summary>
		public string Extension
		{
			get
			{
				return Path.GetExtension(Name).ToLower();
			}
		}
	}
}
