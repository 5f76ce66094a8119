using System;
using Newtonsoft.Json;

namespace gardeto.addin.Models
{
    /// <summary>
    /// The licence the server hands out (license.lic): the fields LicenseService sends when it
    /// requests one.
    /// </summary>
    public class LicenseInfo
    {
        public string DeviceId { get; set; }
        public string LicenseType { get; set; }

        [JsonProperty("ValidDate")]
        public DateTime Expiry { get; set; }
    }
}
