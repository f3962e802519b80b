/*
 * Holds the layout and display state of a placed element: a transformation, its own size and its
 * container's size, a z-index, a free-form state string, a current index and a fullscreen flag.
 * Each property reads and writes its backing field with no checks, so callers must keep the values
 * consistent with one another.
 */
using System.Windows;
using Newtonsoft.Json;
using DravoVo.Utils;

namespace DravoVo
{
	public class ElementState
	{
		private Transformation2D m_ManipulationData;

		/// <summary>
		/// Size is a value type, so both size fields start as 0 by 0 rather than null. The
		/// transformation and the state string start as null.
		/// </summary>
		private Size m_ContainerSize;

		private Size m_Size;

		private int m_ZIndex;

		private string m_State;

		private int m_CurrentIndex;

		private bool m_InFullscreen;

		public Transformation2D ManipulationData
		{
			get
			{
				return m_ManipulationData;
			}
			set
			{
				m_ManipulationData = value;
			}
		}

		public Size ContainerSize
		{
			get
			{
				return m_ContainerSize;
			}
			set
			{
				m_ContainerSize = value;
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

		public int ZIndex
		{
			get
			{
				return m_ZIndex;
			}
			set
			{
				m_ZIndex = value;
			}
		}

		public string State
		{
			get
			{
				return m_State;
			}
			set
			{
				m_State = value;
			}
		}

		public int CurrentIndex
		{
			get
			{
				return m_CurrentIndex;
			}
			set
			{
				m_CurrentIndex = value;
			}
		}

		public bool InFullscreen
		{
			get
			{
				return m_InFullscreen;
			}
			set
			{
				m_InFullscreen = value;
			}
		}
	}
}
