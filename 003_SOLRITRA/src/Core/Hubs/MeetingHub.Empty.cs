using Microsoft.AspNet.SignalR;
using SOLRITRA.Core.Entities;

namespace SOLRITRA.Core.Hubs
{
    public partial class MeetingHub : Hub<IMeetingClient>, IMeetingHub
    {
    }
}
