/*
 * Extends the element info with two Guid file identifiers, which are read and set as plain values.
 */
using System;

namespace DravoVo
{
	public class MeetingElement : ElementInfo
	{
		private Guid m_FileId;

		private Guid m_PdfFileId;

		public Guid FileId
		{
			get
			{
				return m_FileId;
			}
			set
			{
				m_FileId = value;
			}
		}

		public Guid PdfFileId
		{
			get
			{
				return m_PdfFileId;
			}
			set
			{
				m_PdfFileId = value;
			}
		}
	}
}
