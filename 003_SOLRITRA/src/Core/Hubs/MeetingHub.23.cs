using Microsoft.AspNet.SignalR;
using SOLRITRA.Core.Entities;

namespace SOLRITRA.Core.Hubs
{
    [MeetingAuthorize]
    public partial class MeetingHub : Hub<IMeetingClient>, IMeetingHub
    {
    }
}
