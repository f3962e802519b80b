/*
 * Hosted network state, numbered by position: Unavailable 0, Idle 1, Active 2.
 */
namespace DravoVo.Utils
{
    internal enum WlanHostedNetworkState
    {
        Unavailable,
        Idle,
        Active
    };
}
