/*
 * Holds the JSON reply of a token request as Newtonsoft deserializes it; the license check reads
 * AccessToken to decide verification, Subscription for the shown name and Addons for feature
 * switches.
 */
using Newtonsoft.Json;
using System;

namespace DravoVo.Utils
{
    public class TokenResponse
    {
        #region Attributes

        private string _accessToken;
        private DateTime _expireUTC;
        private string _userId;
        private string _roles;
        private string _subscription;
        private string _addons;
        #endregion

        #region Properties

        /// <summary>
        /// The wire names differ from the property names, so they are mapped explicitly.
        /// </summary>
        [JsonProperty(PropertyName = "access_token")]
        public string AccessToken
        {
            get { return _accessToken; }
            set { _accessToken = value; }
        }

        /// <summary>
        /// Filled from the ".expires" field of the reply.
        /// </summary>
        [JsonProperty(PropertyName = ".expires")]
        public DateTime ExpireUtc
        {
            get { return _expireUTC; }
            set { _expireUTC = value; }
        }

        /// <summary>
        /// Properties without JsonProperty bind by their own name.
        /// </summary>
        public string UserId
        {
            get { return _userId; }
            set { _userId = value; }
        }
        public string Roles
        {
            get { return _roles; }
            set { _roles = value; }
        }

        public string Subscription
        {
            get { return _subscription; }
            set { _subscription = value; }
        }

        /// <summary>
        /// A single string, not a list; the license check tests it by substring.
        /// </summary>
        public string Addons
        {
            get { return _addons; }
            set { _addons = value; }
        }
        #endregion
    }
}
