/*
 * Exposes one getter that supplies a HubNodeConnection to callers.
 */
namespace SOLRITRA.Core.HubsNode
{
    public interface IHubNodeManager
    {
        HubNodeConnection GetHubNodeConnection();
    }
}
