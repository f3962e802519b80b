/*
 * Describes one page. It holds the page's own strokes, a size, a background string with a separate
 * background file identifier, a numeric grid type, a creation time, a thumbnail file identifier
 * and a string-keyed dictionary of elements. The getters return the live list and dictionary, so
 * changes made through them change the page itself.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using DravoVo.Utils;

namespace DravoVo
{
	public class MeetingPage
	{
		private List<SimpleStroke> m_Strokes;

		private Size m_Size;

		private string m_Background;

		private int m_GridType;

		/// <summary>
		/// DateTimeOffset keeps the UTC offset together with the time, so times from different
		/// zones compare correctly.
		/// </summary>
		private DateTimeOffset m_CreationDate;

		private Guid m_ThumbFileId;

		private Guid m_BackgroundFileId;

		/// <summary>
		/// Nothing checks that a dictionary key matches the element's own Key property, so the two
		/// can differ.
		/// </summary>
		private Dictionary<string, MeetingElement> m_Elements;

		public List<SimpleStroke> Strokes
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

		public Size Size
		{
			get
			{
				return m_Size;
			}
			set
			{
				m_Size = value;
			}
		}

		public string Background
		{
			get
			{
				return m_Background;
			}
			set
			{
				m_Background = value;
			}
		}

		public int GridType
		{
			get
			{
				return m_GridType;
			}
			set
			{
				m_GridType = value;
			}
		}

		public DateTimeOffset CreationDate
		{
			get
			{
				return m_CreationDate;
			}
			set
			{
				m_CreationDate = value;
			}
		}

		public Guid ThumbFileId
		{
			get
			{
				return m_ThumbFileId;
			}
			set
			{
				m_ThumbFileId = value;
			}
		}

		public Guid BackgroundFileId
		{
			get
			{
				return m_BackgroundFileId;
			}
			set
			{
				m_BackgroundFileId = value;
			}
		}

		public Dictionary<string, MeetingElement> Elements
		{
			get
			{
				return m_Elements;
			}
			set
			{
				m_Elements = value;
			}
		}
	}
}
