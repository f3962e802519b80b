/*
 * Holds a meeting access token together with its user, server URL and expiry time, all as
 * unchecked get/set properties.
 */
using System;

namespace SOLRITRA.Core.Entities
{
  public class MeetingToken
    {
    public MeetingUser User
    {
      get { return user; }
      set
      {
        user = value;
      }
    }
    private MeetingUser user;

    public string Token
    {
      get { return token; }
      set
      {
        token = value;
      }
    }
    private string token;

    public string MeetingServerUrl
    {
      get { return meetingServerUrl; }
      set
      {
        meetingServerUrl = value;
      }
    }
    private string meetingServerUrl;

    /// <summary>
    /// DateTimeOffset keeps the UTC offset with the moment; nothing here compares it to the current
    /// time.
    /// </summary>
    public DateTimeOffset ExpirationDate
    {
      get { return expirationDate; }
      set
      {
        expirationDate = value;
      }
    }
    private DateTimeOffset expirationDate;


  }
}
