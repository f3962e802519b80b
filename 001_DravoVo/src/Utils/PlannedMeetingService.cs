namespace DravoVo.Utils
{
    using System.Net.Http;
    using System.Net.Http.Headers;

    /// <summary>
    /// Supported conferencing services; Others covers anything not listed.
    /// </summary>
    public enum MeetingProvider
    {
        DefaultMeeting,
        Webex,
        Meet,
        GoToMeeting,
        ConX,
        JoinMe,
        LifeSize,
        Teams,
        SmartShell,
        Skype,
        Zoom,
        Others
    }
}
