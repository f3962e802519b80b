namespace DravoVo.Utils
{
    /// <summary>
    /// The values follow the native WLAN PHY type numbering and must stay unchanged.
    /// </summary>
    internal enum Dot11PhyType
    {
        Unknown = 0,
        Any = 1,
        FHSS = 2,
        DSSS = 3,
        IRBaseband = 4,
        OFDM = 5,
        HRDSSS = 6,
        ERP = 7,
        HT = 8,
        IHVStart = 9,
        IHVEnd = 10,
    }

    /// <summary>
    /// The client version requested when opening a WLAN handle.
    /// </summary>
    internal enum WlanAPIClientVersion : uint
    {
        XP = 1,
        VISTA = 2,
    }

    /// <summary>
    /// Selects which hosted-network property is queried or set.
    /// </summary>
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
