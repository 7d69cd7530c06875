// Stand-in for the host program's SDK (utilities): its settings, lists and log. See README.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using RalnoRa.Data;
using RalnoRa.Entities;

namespace RalnoRa
{
    public class CountryCodes
    {
        public int ISO_3166 { get; set; }
        public string ISO_3166_1_ALPHA_2 { get; set; }
        public string ISO_3166_1_ALPHA_3 { get; set; }
        public string Name { get; set; }
    }

    /// <summary>ISO 3166-1 from the iso-codes data file.</summary>
    public static class Localization
    {
        public static List<CountryCodes> CountryCodes { get; } = JObject.Parse(File.ReadAllText("/usr/share/iso-codes/json/iso_3166-1.json"))["3166-1"]
            .Select(x => new CountryCodes
            {
                ISO_3166 = int.Parse((string)x["numeric"]),
                ISO_3166_1_ALPHA_2 = (string)x["alpha_2"],
                ISO_3166_1_ALPHA_3 = (string)x["alpha_3"],
                Name = (string)x["name"]
            }).ToList();

        /// <summary>Alpha-3 to alpha-2; empty when unknown.</summary>
        public static string ConvertToISOAplha2(string alpha3) => CountryCodes.FirstOrDefault(x => string.Equals(x.ISO_3166_1_ALPHA_3, alpha3, StringComparison.OrdinalIgnoreCase))?.ISO_3166_1_ALPHA_2 ?? string.Empty;

        /// <summary>Numeric to alpha-2; empty when unknown.</summary>
        public static string GetCountryCode(int numeric) => CountryCodes.FirstOrDefault(x => x.ISO_3166 == numeric)?.ISO_3166_1_ALPHA_2 ?? string.Empty;
    }
}

namespace RalnoRa.Utils
{
    /// <summary>
    /// The host's settings: key=value lines of RalnoRa.ini in the program's folder, or of the file
    /// that RALNORA_INI names.
    /// </summary>
    public static class IniFile
    {
        static readonly Dictionary<string, string> values = File.ReadAllLines(Environment.GetEnvironmentVariable("RALNORA_INI") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RalnoRa.ini"))
            .Select(x => x.Split(new[] { '=' }, 2)).Where(x => x.Length == 2).ToDictionary(x => x[0].Trim(), x => x[1].Trim());

        public static string Get(string key, string defaultValue = null) => values.TryGetValue(key, out var value) ? value : defaultValue;

        public static int Terminal => int.Parse(Get("Terminal", "1"));

        public static TerminalConfiguration TerminalConfiguration { get; } = new TerminalConfiguration
        {
            DefaultDocumentTypeId = int.Parse(Get("DefaultDocumentTypeId", "0")),
            DefaultSerieId = int.Parse(Get("DefaultSerieId", "0")),
            IdShop = int.Parse(Get("IdShop", "0"))
        };
    }

    public class TerminalConfiguration
    {
        public int DefaultDocumentTypeId { get; set; }
        public int DefaultSerieId { get; set; }
        public int IdShop { get; set; }
    }

    public static class XDLicence
    {
        public static string Number => IniFile.Get("Licence");

        /// <summary>True in the back-office host.</summary>
        public static bool IsGC { get; set; } = IniFile.Get("GC") == "1";
    }

    public static class Log
    {
        public static void Write(Exception exception) => Console.Error.WriteLine($"[log] {exception}");
    }

    /// <summary>The host's lists, read from its database on first use.</summary>
    public static class GlobalVars
    {
        static List<XConfigDocumentType> types;
        static List<XConfigDocumentSerie> series;
        static List<Entity> entities;

        public static List<XConfigDocumentType> GlobalListXConfigDocumentsTypes => types ?? (types = Rows("SELECT Id, KeyId, Description, DocumentType, InvoiceType FROM DocumentTypes")
            .Select(x => new XConfigDocumentType { Id = x.Field<int>(0), KeyId = x.Field<string>(1), Description = x.Field<string>(2), DocumentType = x.Field<int>(3), InvoiceType = x.Field<string>(4) }).ToList());

        public static List<XConfigDocumentSerie> GlobalListXConfigDocumentsSeries => series ?? (series = Rows("SELECT Id, Description, Inactive FROM DocumentSeries")
            .Select(x => new XConfigDocumentSerie { Id = x.Field<int>(0), Description = x.Field<string>(1), Inactive = x.Field<bool>(2) }).ToList());

        public static List<Entity> GlobalListEntity => entities ?? (entities = Rows("SELECT KeyId, Name, IdentificationNumber, IdentificationIssuerCountry, Address, PostalCode, City, Country, BirthDate FROM Customers")
            .Select(x => new Entity { KeyId = x.Field<string>(0), Name = x.Field<string>(1), IdentificationNumber = x.Field<string>(2), IdentificationIssuerCountry = x.Field<string>(3), Address = x.Field<string>(4), PostalCode = x.Field<string>(5), City = x.Field<string>(6), Country = x.Field<string>(7), DateOfBirth = x.Field<DateTime?>(8) ?? default }).ToList());

        public static Entity GlobalCustomer { get; set; }

        static IEnumerable<DataRow> Rows(string sql) => Db.CurrentDatabase.GetDataTable(sql).Rows.Cast<DataRow>();
    }
}
