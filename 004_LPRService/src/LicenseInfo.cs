/*
 * Holds license details and derives expiry, validity and a readable type label from them. The JSON
 * constructor deserializes into a temporary instance and copies only Text, Time, Type and
 * RequestTrial, so SystemId, ActivationCode and ChangeLicense keep their defaults.
 */
using System;
using Newtonsoft.Json;

namespace LPRService
{
    public class LicenseInfo
    {
        public LicenseInfo()
        {

        }
        public LicenseInfo(string json_text)
        {
            var t = JsonConvert.DeserializeObject<LicenseInfo>(json_text);

            Text = t.Text;

            Time = t.Time;

            Type = t.Type;
            RequestTrial = t.RequestTrial;
        }

        public string Text { get; set; } = "";
        public long Type { get; set; }

        public string SystemId { get; set; } = "";
        public string ActivationCode { get; set; } = "";


        public bool RequestTrial { get; set; }
        public bool ChangeLicense { get; set; }

        public double Time { get; set; }
        /// <summary>
        /// Time is an OLE Automation date, whole days plus a fraction for time of day, so 0.5 means
        /// noon.
        /// </summary>
        public DateTime ExpirationDateTime => DateTime.FromOADate(Time);

        /// <summary>
        /// The expiry is compared with UtcNow, so Time is judged as UTC.
        /// </summary>
        public bool Expired => DateTime.UtcNow >= ExpirationDateTime;

        public bool IsValid => !Expired && Type != 0;
        /// <summary>
        /// True for every Type except 8, including 0 and 5.
        /// </summary>
        public bool IsUnlim => Type != 8;


        public string TypeText
        {
            get
            {
                var txt = "";

                // For example, an expired Type 5 gives "Trial license (expired)".
                switch (Type)
                {
                    case 0: txt = "No license";                             break;
                    case 5: txt = "Trial license";                          break;
                    case 8: txt = "Production license - 2 channels";       break;
                    default: txt = "Production license - unlimited channels"; break;
                }

                if (Expired)
                {
                    txt += " (expired)";
                }

                return txt;
            }
        }
    }
}
