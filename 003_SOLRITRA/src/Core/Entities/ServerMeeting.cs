/*
 * Describes a meeting as the server sends it: conference and chat flags, URLs, the selected page,
 * pages keyed by string, and documents. GetAllMeetingFileIds collects every file id that the
 * meeting refers to.
 */
using System;
using System.Collections.Generic;

namespace SOLRITRA.Core.Entities
{
  public class ServerMeeting
  {
    public Guid MeetingId { get; set; }
    public string WebConferenceJoinUrl { get; set; }
    public string MagoCastServerUrl { get; set; }    

    public bool WebConferenceActive { get; set; }
    public bool ChatActive
    {
      get { return chatActive; }
      set
      {
        chatActive = value;
      }
    }
    private bool chatActive;

    public bool WebinarEnabled
    {
      get { return webinarEnabled; }
      set
      {
        webinarEnabled = value;
      }
    }
    private bool webinarEnabled;
    public short Style
    {
      get { return style; }
      set
      {
        style = value;
      }
    }
    private short style;

    public string TeamsBotUrl { get; set; }
    public string TeamsChannelName { get; set; }

    public string SelectedPageKey { get; set; }

    public Dictionary<string, ServerMeetingPage> Pages { get; set; }
    public List<ServerMeetingDocument> Documents { get; set; }

    /// <summary>
    /// Documents, Pages and each page's Elements must be non-null, or the loops throw. Guid.Empty
    /// means "no file" and is skipped. Duplicates are kept. For example, one document with a file
    /// and one page with a thumbnail and one element that has both FileId and PdfFileId give 5 ids.
    /// </summary>
    public List<Guid> GetAllMeetingFileIds()
    {
      var fileIds = new List<Guid>();

      // MeetingId is added unconditionally, so the list always has at least one entry.
      fileIds.Add(MeetingId);
      foreach (var item in Documents)
      {
        if (item.FileId != Guid.Empty)
          fileIds.Add(item.FileId);
      }
      foreach (var item in Pages.Values)
      {
        if (item.ThumbFileId != Guid.Empty)
          fileIds.Add(item.ThumbFileId);
        if (item.BackgroundFileId != Guid.Empty)
          fileIds.Add(item.BackgroundFileId);
        foreach (var element in item.Elements.Values)
        {
          if (element.FileId != Guid.Empty)
            fileIds.Add(element.FileId);

          if (element.PdfFileId != Guid.Empty)
            fileIds.Add(element.PdfFileId);
        }
      }
      return fileIds;
    }
  }
}
