/*
 * Holds the connection and shop settings for the tax-free service and converts them to and from
 * JSON for IConfig under the Id "GlobalBlueSettings". Deserialize copies the loaded values into
 * the existing instance, so anyone already holding this object sees them.
 */
using Newtonsoft.Json;
using RalnoRa.Entities;
using RalnoRa.Utils;

namespace RalnoRa.TaxFree.GlobalBlue
{
    internal class GlobalBlueSettings : IConfig
    {
        /// <summary>
        /// These URLs stay in place when the JSON omits ApiUrl or WebUrl, because Newtonsoft builds
        /// the temporary object through this constructor.
        /// </summary>
        public GlobalBlueSettings()
        {
            ApiUrl = "https://ic2integra.globalblue.com/service/api";
            WebUrl = "https://ic2integra.globalblue.com/ui";
        }

        public string Username { get; set; }
        public string Password { get; set; }

        public string ApiUrl { get; set; }
        public string WebUrl { get; set; }
        public string ShopId { get; set; }
        public string DeskId { get; set; }

        public string Id => "GlobalBlueSettings";

        public string SecondaryId => XDLicence.Number;

        /// <summary>
        /// Returns false on any exception, including for JSON "null", whose null result throws at
        /// the first copy. In every failing case no property has changed.
        /// </summary>
        public bool Deserialize(string objectString)
        {
            try
            {
                var settings = JsonConvert.DeserializeObject<GlobalBlueSettings>(objectString);

                Username = settings.Username;
                Password = settings.Password;
                ApiUrl = settings.ApiUrl;
                WebUrl = settings.WebUrl;
                ShopId = settings.ShopId;
                DeskId = settings.DeskId;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The get-only Id and SecondaryId are written as well, but Deserialize copies only the six
        /// settable values back.
        /// </summary>
        public string Serialize()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
