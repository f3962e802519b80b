/*
 * Describes one meeting connection: a fixed connection id plus a settable user and IP address.
 */
namespace SOLRITRA.Core.Entities
{
  public class MeetingConnectionInfo
  {
    /// <summary>
    /// Set only by the constructor, so the id cannot change afterwards.
    /// </summary>
    private readonly string connectionId;
    public string ConnectionId { get { return connectionId; } }
    public MeetingUser MeetingUser { get; set; }

    public MeetingConnectionInfo(string connectionId)
    {
      this.connectionId = connectionId;
    }

    public string IpAddress
    {
      get { return ipAddress; }
      set
      {
        ipAddress = value;
      }
    }
    private string ipAddress;


  }
}
