/*
 * Groups the state of one meeting: an identifier, string-keyed pages, the key of the selected
 * page, a list of documents, and a web conference join URL with an active flag and a server URL.
 * The properties are plain field accessors with no validation.
 */
using System;
using System.Collections.Generic;

namespace DravoVo
{
	public class ServerMeeting
	{
		private Guid m_MeetingId;

		/// <summary>
		/// Nothing ties this key to Pages. A missing key makes the dictionary indexer throw
		/// KeyNotFoundException, so TryGetValue is the safer lookup.
		/// </summary>
		private string m_SelectedPageKey;

		private Dictionary<string, MeetingPage> m_Pages;

		private List<MeetingDocument> m_Documents;

		private string m_WebConferenceJoinUrl;

		/// <summary>
		/// This flag is stored independently of the join URL, and setting one never changes the
		/// other.
		/// </summary>
		private bool m_WebConferenceActive;

		private string m_MagocastServerUrl;

		public Guid MeetingId
		{
			get
			{
				return m_MeetingId;
			}
			set
			{
				m_MeetingId = value;
			}
		}

		public string SelectedPageKey
		{
			get
			{
				return m_SelectedPageKey;
			}
			set
			{
				m_SelectedPageKey = value;
			}
		}

		public Dictionary<string, MeetingPage> Pages
		{
			get
			{
				return m_Pages;
			}
			set
			{
				m_Pages = value;
			}
		}

		public List<MeetingDocument> Documents
		{
			get
			{
				return m_Documents;
			}
			set
			{
				m_Documents = value;
			}
		}

		public string WebConferenceJoinUrl
		{
			get
			{
				return m_WebConferenceJoinUrl;
			}
			set
			{
				m_WebConferenceJoinUrl = value;
			}
		}

		public bool WebConferenceActive
		{
			get
			{
				return m_WebConferenceActive;
			}
			set
			{
				m_WebConferenceActive = value;
			}
		}

		public string MagocastServerUrl
		{
			get
			{
				return m_MagocastServerUrl;
			}
			set
			{
				m_MagocastServerUrl = value;
			}
		}
	}
}
