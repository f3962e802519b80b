/*
 * Hosted network notification codes, compared with the Code field of a notification record.
 */
namespace DravoVo.Utils
{
    internal enum WlanHostedNetworkNotificationCode
    {
        StateChange = 0x00001000,
        PeerStateChange = 0x00001001,
        RadioStateChange = 0x00001002,
    }
}
