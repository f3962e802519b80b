/*
 * Carries the terms of one license and reduces them to a status: a missing key means Invalid,
 * Expired set to true means Expired, otherwise Active.
 */
using Newtonsoft.Json;
using SOLRITRA.Core.Common;
using System;
using System.Web;

namespace SOLRITRA.Core.Entities
{
    public struct LicenseTerms
    {
        /// <summary>
        /// Registers the struct with the shared type resolver under the name "LicenseTerms".
        /// </summary>
        static LicenseTerms()
        {
            TypeResolver.Default.AddOrUpdateKnowTypes("LicenseTerms", typeof(LicenseTerms));
        }

        public string Key { readonly get; set; }
        public string DeviceUid { readonly get; set; }
        public string Serial { readonly get; set; }
        public bool IsTrial { readonly get; set; }
        public bool IsExceeding { readonly get; set; }
        public int MaxConcurrentUsers { readonly get; set; }
        public DateTime? UtcExpirationDate { readonly get; set; }
        public bool? Expired { readonly get; set; }

        /// <summary>
        /// Only Key and Expired decide the result; a null Expired counts as not expired, and
        /// expiration date, trial and exceeding flags are ignored.
        /// </summary>
        public LicenseStatus GetStatus()
        {
            if (String.IsNullOrEmpty(Key))
            {
                return LicenseStatus.Invalid;
            }

            if (Expired == true)
            {
                return LicenseStatus.Expired;
            }

            return LicenseStatus.Active;
        }
    }
}
