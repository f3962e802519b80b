/*
 * Access token for a meeting user, with its meeting server URL and the time it expires.
 */
using System;
using System.Windows;
using Newtonsoft.Json;

namespace DravoVo
{
    public class MeetingToken
    {
        public MeetingUser User { get; set; }
        public string Token { get; set; }
        public string MeetingServerUrl { get; set; }
        public DateTimeOffset ExpirationDate { get; set; }
    }
}
