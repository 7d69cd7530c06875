/*
 * Stores the tax-free printer name as JSON config under a fixed Id, with the terminal number as
 * SecondaryId, so each terminal can keep its own printer.
 */
using Newtonsoft.Json;
using RalnoRa.Entities;
using RalnoRa.Utils;

namespace RalnoRa.TaxFree.Common
{
    public class TaxFreePrinterSetting : IConfig
    {
        public string Id => "TaxFreePrinterSetting";

        public string SecondaryId => IniFile.Terminal.ToString();

        public string PrinterName { get; set; }

        /// <summary>
        /// Any JSON error yields false and leaves PrinterName unchanged.
        /// </summary>
        public bool Deserialize(string objectString)
        {
            try
            {
                var deserializedSetting = JsonConvert.DeserializeObject<TaxFreePrinterSetting>(objectString);

                this.PrinterName = deserializedSetting.PrinterName;

                return true;
            }
            catch
            {
                return false;
            }
        }

        public string Serialize()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
