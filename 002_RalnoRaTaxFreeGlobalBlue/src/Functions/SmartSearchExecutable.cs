/*
 * Shows a search dialog that looks up a GlobalBlue traveler by GB id, by country plus document
 * number, or by mobile number, and stores a successful response in a static field that every
 * instance shares. After a hit, SetCustomerFromTravelerData matches that traveler to a global
 * entity by document number, or builds a new entity, and sets it as the current customer. The
 * SmartSearch overloads can also be called directly. SetCustomerFromTravelerData only does
 * something after one of them has returned true.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using RalnoRa.Data;
using RalnoRa.Entities;
using RalnoRa.Extendable_Interfaces;
using RalnoRa.Framework;
using RalnoRa.TaxFree.GlobalBlue.Responses;
using RalnoRa.Utils;

namespace RalnoRa.TaxFree.GlobalBlue.Functions
{
    public class SmartSearchExecutable : IXDApiExecutable
    {
        /// <summary>
        /// The command is offered only when XDLicence.IsGC is false.
        /// </summary>
        public bool CanBeLoaded { get { return !XDLicence.IsGC; } }
        public string CommandKey { get { return "GB_SMART_SEARCH"; } }
        public string CommandDescription { get { return "Executar pesquisa de passageiro"; } }
        public string GroupKey { get { return "TaxFree"; } }
        public string GroupDescription { get { return "Funções TaxFree"; } }
        public int Order { get { return 3; } }
        public Uri Icon16 { get { return RalnoRa.TaxFree.Common.Utils.GetUri("Resources/zoom.png"); } }
        public Uri Icon32 { get { return RalnoRa.TaxFree.Common.Utils.GetUri("Resources/zoom.png"); } }
        public DelegateCommand<CommandParameter> ExecuteCommand { get { return smartSearch; } }

        internal static GetTravelerResponse TravelerData { get { return travelerData; } }

        /// <summary>
        /// Holds the last successful lookup. A failed search leaves it unchanged, so it can still
        /// hold an earlier traveler.
        /// </summary>
        static GetTravelerResponse travelerData;

        readonly DelegateCommand<CommandParameter> smartSearch = new DelegateCommand<CommandParameter>("SmartSearch", SmartSearch);

        static void SmartSearch(CommandParameter obj)
        {
            GlobalBlueSettings settings = new GlobalBlueSettings();
            ConfigProvider cp = new ConfigProvider();

            // Key 0 is the "Nenhum" entry and means no country was chosen. Both the validator and
            // the search dispatch treat 0 as empty.
            var defaultItem = new KeyValuePair<int, string>(0, "Nenhum");
            List<KeyValuePair<int, string>> list = new List<KeyValuePair<int, string>>() { defaultItem };
            list.AddRange(Localization.CountryCodes.Select(x => new KeyValuePair<int, string>(x.ISO_3166, x.Name)));

            // countryId.Value is later cast to int, so it holds the selected pair's numeric
            // ISO_3166 key rather than the country name.
            var countryId = new RequestItemOptions("País", 0, list, "Value", "Key") { Template = ItemTemplate.Nif };
            var documentId = new RequestItem<string>("Documento", string.Empty);
            var gbId = new RequestItem<string>("Gb Id", string.Empty);
            var telephone = new RequestItem<string>("Telemóvel", string.Empty);
            var validator = new RequestItemValidator(allValues =>
            {
                var countryItem = allValues.FirstOrDefault(x => x.Id == countryId.Id) as RequestItemOptions;
                var documentItem = allValues.FirstOrDefault(x => x.Id == documentId.Id) as RequestItem<string>;
                var gbIdItem = allValues.FirstOrDefault(x => x.Id == gbId.Id) as RequestItem<string>;

                // Input is rejected when document, GB id and telephone are all blank. A country
                // selected on its own does not count as a search field.
                if (((int)countryItem.Value == 0 || string.IsNullOrWhiteSpace(documentId.Value)) && string.IsNullOrWhiteSpace(documentItem.Value) &&
                    string.IsNullOrWhiteSpace(gbIdItem.Value) && string.IsNullOrWhiteSpace(telephone.Value))
                {
                    MessageDispatcher.Show("Tem que prencher pelo menos um dos campos de pesquisa");
                    return false;
                }

                // The telephone must parse as a long. For example, "912345678" passes but
                // "912-345-678" is rejected.
                if (!string.IsNullOrWhiteSpace(telephone.Value) && !long.TryParse(telephone.Value, out _))
                {
                    MessageDispatcher.Show("Telephone inválido");
                    return false;
                }

                return true;
            });

            if (MessageDispatcher.RequestData("Smart Search", new BaseRequestItem[]
            {
                countryId,
                documentId,
                gbId,
                telephone,
                validator
            }))
            {
                FunctionResponse<GetTravelerResponse> resp = new FunctionResponse<GetTravelerResponse>();
                bool found = false;

                // Only one search runs, in this order of precedence. If a GB id and a phone number
                // are both filled, only the GB id is used. Country plus document is used only when
                // no GB id was entered.
                if (!string.IsNullOrWhiteSpace(gbId.Value))
                {
                    found = SmartSearch(gbId.Value);
                }
                else if ((int)countryId.Value != 0 && !string.IsNullOrWhiteSpace(documentId.Value))
                {
                    found = SmartSearch((int)countryId.Value, documentId.Value);
                }
                else if (!string.IsNullOrWhiteSpace(telephone.Value) && long.TryParse(telephone.Value, out long tel))
                {
                    found = SmartSearch(tel);
                }

                // travelerData now holds the response stored by the overload that just returned
                // true.
                if (found)
                {
                    MessageDispatcher.Show($"Foi encontrado o passageiro {travelerData.FirstName} {travelerData.LastName}");
                    SetCustomerFromTravelerData();
                }
                else
                {
                    MessageDispatcher.Show("Não foi encontrada informação sobre o passageiro");
                }
            }
        }

        internal static void SetCustomerFromTravelerData()
        {
            if (travelerData == null)
                return;

            // Match is by case-insensitive comparison of IdentificationNumber with the travel
            // document number, and the first match wins.
            var customer = GlobalVars.GlobalListEntity.FirstOrDefault(x => String.Equals(x.IdentificationNumber, travelerData.TravelDocumentResponse.DocumentNumber, StringComparison.InvariantCultureIgnoreCase));

            if (customer == null)
            {
                var newEntity = new Entity();
                // A new entity gets KeyId "0" and is not added to GlobalListEntity. It only
                // becomes the current customer.
                newEntity.KeyId = "0";
                newEntity.Name = travelerData.FirstName + " " + travelerData.LastName;
                newEntity.IdentificationNumber = travelerData.TravelDocumentResponse.DocumentNumber;
                newEntity.IdentificationIssuerCountry = travelerData.TravelDocumentResponse.DocumentCountryCode;
                newEntity.Address = travelerData.Address;
                newEntity.PostalCode = travelerData.Zip;
                newEntity.State = travelerData.State;
                newEntity.City = travelerData.City;
                // The response's country code is passed through Localization.GetCountryCode before
                // it is stored on the entity.
                newEntity.Country = Localization.GetCountryCode(travelerData.CountryCode);

                customer = newEntity;
            }

            GlobalVars.GlobalCustomer = customer;
        }

        /// <summary>
        /// Turns an alpha-2 code such as "PT" into its numeric ISO_3166 entry and hands off to the
        /// int overload. An unknown code returns false without calling GetTraveler.
        /// </summary>
        internal static bool SmartSearch(string countryCode, string documentId)
        {
            GlobalBlueSettings settings = new GlobalBlueSettings();
            ConfigProvider cp = new ConfigProvider();
            cp.Fill(settings);

            GlobalBlueClient API = new GlobalBlueClient(settings);
            var country = Localization.CountryCodes.FirstOrDefault(x => x.ISO_3166_1_ALPHA_2 == countryCode);

            if (country != null)
            {
                return SmartSearch(country.ISO_3166, documentId);
            }

            return false;
        }

        /// <summary>
        /// Like the other lookup overloads, this reads fresh settings through ConfigProvider and
        /// creates a new client on every call. A null or unsuccessful response returns false and
        /// leaves travelerData as it was.
        /// </summary>
        internal static bool SmartSearch(string gbId)
        {
            GlobalBlueSettings settings = new GlobalBlueSettings();
            ConfigProvider cp = new ConfigProvider();
            cp.Fill(settings);

            GlobalBlueClient API = new GlobalBlueClient(settings);
            var resp = API.GetTraveler(gbId);

            if (resp != null && resp.Success)
            {
                travelerData = resp.ResponseData;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Looks the traveler up by the phone number that was already parsed to a long. Only a
        /// successful response overwrites travelerData.
        /// </summary>
        internal static bool SmartSearch(long telephone)
        {
            GlobalBlueSettings settings = new GlobalBlueSettings();
            ConfigProvider cp = new ConfigProvider();
            cp.Fill(settings);

            GlobalBlueClient API = new GlobalBlueClient(settings);
            var resp = API.GetTraveler(telephone);

            if (resp != null && resp.Success)
            {
                travelerData = resp.ResponseData;
                return true;
            }

            return false;
        }

        /// <summary>
        /// countryCode here is the numeric ISO_3166 value, not an alpha-2 string. It is passed
        /// straight to GetTraveler together with the document number.
        /// </summary>
        internal static bool SmartSearch(int countryCode, string documentId)
        {
            GlobalBlueSettings settings = new GlobalBlueSettings();
            ConfigProvider cp = new ConfigProvider();
            cp.Fill(settings);

            GlobalBlueClient API = new GlobalBlueClient(settings);
            var resp = API.GetTraveler(countryCode, documentId);

            if (resp != null && resp.Success)
            {
                travelerData = resp.ResponseData;
                return true;
            }

            return false;
        }
    }
}
