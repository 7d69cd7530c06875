// The example host (see README): a console stand-in for the point-of-sale program that loads the
// plug-in as the host does and offers its commands and the host actions that reach it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalnoRa.Business;
using RalnoRa.Data;
using RalnoRa.Entities;
using RalnoRa.Framework;
using RalnoRa.Library;
using RalnoRa.Utils;

namespace ExampleHost
{
    static class Program
    {
        static PluginLoader plugin;

        static void Main(string[] args)
        {
            if (args.Contains("--gc")) XDLicence.IsGC = true;
            plugin = PluginLoader.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RalnoRa.TaxFree.GlobalBlue.dll"));

            while (true)
            {
                Console.WriteLine();
                foreach (var command in plugin.Commands) Console.WriteLine($"{command.CommandKey,-20} {command.CommandDescription}");
                Console.WriteLine("RESUMO / EMITIR      Resumo tax free / validar e emitir, para um documento");
                Console.WriteLine("APAGAR / NC          Apagar um documento / gravar uma nota de crédito de um documento");
                Console.Write("SAIR> ");
                var line = Console.ReadLine()?.Trim().ToUpperInvariant();
                if (line == null || line == "SAIR") return;
                try { Run(line); }
                catch (Exception e) { Console.WriteLine($"Erro: {e.Message}"); }
                // The current customer, as the till's sale screen shows it.
                var customer = GlobalVars.GlobalCustomer;
                if (customer != null) Console.WriteLine($"Cliente: {customer.Name} {customer.IdentificationNumber} {customer.Country}");
            }
        }

        static void Run(string line)
        {
            var command = plugin.Commands.FirstOrDefault(x => x.CommandKey == line);
            if (command != null)
            {
                command.ExecuteCommand.Execute(new CommandParameter(command.CommandKey));
                return;
            }
            if (line != "RESUMO" && line != "EMITIR" && line != "APAGAR" && line != "NC") return;

            var document = AskDocument();
            if (document == null) return;
            if (line == "APAGAR") Validate(document, true, () => new SalesDocumentProvider().Void(document));
            else if (line == "NC") Validate(CreditNote(document), false, () => { });
            else TaxFree(document, line == "EMITIR");
        }

        static SalesDocument AskDocument()
        {
            var types = GlobalVars.GlobalListXConfigDocumentsTypes;
            var type = new RequestItemOptions("Documento", types[0].Id, types, "KeyId", "Id");
            var serie = new RequestItem<int>("Série", 1);
            var number = new RequestItem<int>("Número", 1);
            if (!MessageDispatcher.RequestData("Documento", type, serie, number)) return null;
            return new SalesDocumentProvider().Get<SalesDocument>(new DocumentIdentifier((int)type.Value, serie.Value, number.Value));
        }

        /// <summary>Runs the hooks' validation, as the host does before it deletes or saves a document.</summary>
        static void Validate(SalesDocument document, bool forDelete, Action done)
        {
            var response = new FunctionResponse(true);
            foreach (var hook in plugin.DocumentHooks) response.Merge(hook.OnValidating(document, forDelete));
            if (!response.Success)
            {
                Console.WriteLine($"Bloqueado: {response.GetErrorMessage()}");
                return;
            }
            done();
            Console.WriteLine($"{document.DocumentIdentifier}: {(forDelete ? "anulado" : "gravado")}");
        }

        static SalesDocument CreditNote(SalesDocument origin) => new SalesDocument
        {
            IsNew = true,
            TypeEntity = GlobalVars.GlobalListXConfigDocumentsTypes.First(x => x.InvoiceType == "NC"),
            DocumentIdentifier = $"NC de {origin.DocumentIdentifier}",
            CreateDate = DateTime.Now,
            DocumentReferences = { new DocumentReferenceBE { OriginDocumentGuid = origin.Guid, RelationType = DocumentRelationType.Origin } }
        };

        /// <summary>
        /// The tax free summary with its buttons, through each registered provider; to issue, then the
        /// summary's traveller into the document, validate and issue, as the till does.
        /// </summary>
        static void TaxFree(SalesDocument document, bool issue)
        {
            if (TaxFreeManager.Providers.Count == 0) Console.WriteLine("Nenhum fornecedor de tax free registado.");
            foreach (var provider in TaxFreeManager.Providers)
            {
                var providerSettings = provider.NewSettingsInstance();
                new ConfigProvider().Fill(providerSettings);
                var settings = new TaxFreeSettings { ProviderSettings = providerSettings };
                var data = new TaxFreeSummaryData();
                provider.InitializeSummaryData(settings, ref data);
                var buttons = provider.TaxFreeSummaryOptions;
                var choice = new RequestItemOptions($"{provider.Name}: opção", buttons[0].CommandID, buttons, "Caption", "CommandID");
                var confirmed = MessageDispatcher.RequestData("Resumo tax free", choice);
                if (confirmed) CommandBroker.Execute((string)choice.Value, buttons.First(x => x.CommandID == (string)choice.Value).CommandParameter);
                Console.WriteLine($"{data.CustomerName} {data.DocId} {data.Country} {data.DateOfBirth:yyyy-MM-dd}");
                if (!issue || !confirmed) continue;

                FunctionResponse response;
                if (XDLicence.IsGC)
                {
                    // The back office hands over the stored document's header; the provider reads the whole document itself.
                    var header = new DocumentHeaderBE { Guid = document.Guid, CreationDate = document.CreateDate };
                    var details = new List<DocumentBodyBE>();
                    response = provider.Validate(header, details, settings);
                    if (response.Success) provider.IssueTaxFree(header, details, providerSettings);
                }
                else
                {
                    document.ExtraInfo.CustomerIdentificationNumber = data.DocId;
                    document.ExtraInfo.CustomerIdentificationIssuerCountry = data.DocCountry;
                    document.ExtraInfo.CustomerResidenceCountry = data.Country;
                    document.ExtraInfo.CustomerBirthDate = data.DateOfBirth;
                    response = provider.Validate(document, settings);
                    if (response.Success) provider.IssueTaxFree(document, providerSettings);
                }
                if (!response.Success) Console.WriteLine(response.GetErrorMessage());
            }
        }
    }
}
