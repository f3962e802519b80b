/*
 * Reason codes reported for hosted network operations, numbered by position from Success = 0.
 */
namespace DravoVo.Utils
{
    internal enum WlanHostedNetworkReason
    {
        /// <summary>
        /// Each value comes only from its position, so inserting or reordering members changes
        /// every later number, and the numbers must stay in step with the native codes.
        /// </summary>
        Success,
        Unspecified,
        BadParameters,
        ServiceShuttingDown,
        InsufficientResources,
        ElevationRequired,
        ReadOnly,
        PersistenceFailed,
        CryptError,
        Impersonation,
        StopBeforeStart,
        InterfaceAvailable,
        InterfaceUnavailable,
        MiniportStopped,
        MiniportStarted,
        IncompatibleConnectionStarted,
        IncompatibleConnectionStopped,
        UserAction,
        ClientAbort,
        ApStartFailed,
        PeerArrived,
        PeerDeparted,
        PeerTimeout,
        GPDenied,
        ServiceUnavailable,
        DeviceChange,
        PropertiesChange,
        VirtualStationBlockingUse,
        ServiceAvailableOnVirtualStation
    }
}
