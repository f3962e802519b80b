namespace SOLRITRA.Core.Entities
{
	using System;
	using System.Collections.Generic;
	/// <summary>
	/// Poll Response Info...
	/// </summary>
	public class UserPollItemResponse
	{
		/// <summary>
		/// ItemId
		/// </summary>
		public Guid ItemId
		{
			get;
			set;
		}
		/// <summary>
		/// ResponseIds
		/// </summary>
		public List<Guid> ResponseIds
		{
			get;
			set;
		}
		/// <summary>
		/// Response
		/// </summary>
		public string Response
		{
			get;
			set;
		}

	}
	/// <summary>
	/// Poll Response Info...
	/// </summary>
	public class UserPollResponseInfo
	{
		/// <summary>
		/// Poll
		/// </summary>
		public PollInfo Poll
		{
			get;
			set;
		}
		/// <summary>
		/// UserResponses
		/// </summary>
		public List<UserPollItemResponse> UserResponses
		{
			get;
			set;
		}
	}
}
