/*
 * Turns a token and an IP address into a connection identity.
 */
namespace SOLRITRA.Core
{
    using SOLRITRA.Core.Entities;
    using System;

    public interface IMeetingTokenValidator : IDisposable
    {
        MeetingConnectionIdentity ValidateMeetingToken(string token, string ipAddress);
    }
}
