/*
 * Holds one license and customer record as plain get/set properties with no logic of its own;
 * System.Text.Json uses the lower-case property names unchanged as keys unless options set
 * elsewhere rename them. Text fields start as empty strings or fixed defaults, so a new record
 * holds no nulls unless a deserializer writes null into one.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using System.Net.NetworkInformation;

namespace ClamAV_WpfUI
{
    public class LicenseData
    {
        public string license_key { get; set; } = "";
        public string tier_name { get; set; } = "Trial";
        /// <summary>
        /// first_run, last_run and activation_date are plain doubles; nothing here fixes their unit
        /// or starting point.
        /// </summary>
        public double first_run { get; set; }
        public double last_run { get; set; }
        public bool is_activated { get; set; }

        // Professional Fields
        public string customer_name { get; set; } = "";
        public string customer_email { get; set; } = "";
        public string customer_phone { get; set; } = "";
        public string office_home { get; set; } = "Home";
        public string country { get; set; } = "India";
        public string state { get; set; } = "Maharashtra";
        public string district { get; set; } = "Pune";
        public string city { get; set; } = "Pune";
        public string dealer_code { get; set; } = "";
        public string dealer_firm { get; set; } = "";
        public string dealer_mobile { get; set; } = "";
        public string engineer_name { get; set; } = "";
        public string engineer_mobile { get; set; } = "";
        public string organization { get; set; } = "KAVACH Pro";
        public double activation_date { get; set; }
        public int duration_days { get; set; }
        /// <summary>
        /// The server's activation and expiry times are kept as unparsed strings.
        /// </summary>
        public string server_activated_at { get; set; } = "";
        public string server_expires_at { get; set; } = "";
        /// <summary>
        /// Stored as a plain string; nothing here checks it against the other fields.
        /// </summary>
        public string sig { get; set; } = "";
    }
}
