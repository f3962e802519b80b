/*
 * Native Wi-Fi enums: physical layer types, client API versions, hosted network operation codes
 * and peer authentication states.
 */
namespace DravoVo.Utils
{
    internal enum Dot11PhyType
    {
        /// <summary>
        /// Unknown and Any share 0, so converting 0 to text may show either name.
        /// </summary>
        Unknown = 0,
        Any = 0,
        FHSS = 1,
        DSSS = 2,
        IRBaseband = 3,
        OFDM = 4,
        HRDSSS = 5,
        ERP = 6,
        HT = 7,
        /// <summary>
        /// unchecked lets the unsigned values fit in int: IHVStart becomes negative and IHVEnd
        /// becomes -1.
        /// </summary>
        IHVStart = unchecked((int)0x80000000),
        IHVEnd = unchecked((int)0xffffffff),
    }

    internal enum WlanAPIClientVersion : uint
    {
        XP = 1,
        VISTA = 2,
    }

    internal enum WlanHostedNetworkOpCode
    {
        ConnectionSettings,
        SecuritySettings,
        StationProfile,
        Enable
    }

    internal enum WlanHostedNetworkPeerAuthState
    {
        Invalid,
        Authenticated
    }
}
