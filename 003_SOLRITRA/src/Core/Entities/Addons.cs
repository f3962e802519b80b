/*
 * Holds five independent on/off flags for optional features; each defaults to false, so a new
 * instance enables none of them.
 */
using Microsoft.CSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using SOLRITRA.Core.Extensions;
using System.Security.Claims;

namespace SOLRITRA.Core.Entities
{
    public class Addons
    {
        public bool WebConferenceEnabled { get; set; }

        public bool DorterixCastEnabled { get; set; }

        public bool BingSearchEnabled { get; set; }

        public bool HandwriteRecognitionEnabled { get; set; }

        public bool ChatEnabled { get; set; }
    }
}
