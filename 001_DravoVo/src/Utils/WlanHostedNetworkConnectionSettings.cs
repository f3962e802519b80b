/*
 * Hosted network settings that pair the network name with the maximum number of peers.
 */
namespace DravoVo.Utils
{
    internal struct WlanHostedNetworkConnectionSettings
    {
        public Dot11SSID SSID;
        public uint MaxNumberOfPeers;
    }
}
