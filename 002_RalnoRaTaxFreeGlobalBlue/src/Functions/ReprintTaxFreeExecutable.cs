/*
 * Adds a command that reprints a GlobalBlue tax-free coupon. The command handler asks for the
 * document and hands its GlobalBlue identifier and total gross amount to the internal
 * ReprintTaxFree overload, which the rest of the assembly can also call. That overload builds a
 * GlobalBlueClient from the stored settings, requests the reprint and sends the returned content
 * to the local printer.
 */
using System;
using System.Windows;
using RalnoRa.Entities;
using RalnoRa.Extendable_Interfaces;
using RalnoRa.Framework;
using RalnoRa.TaxFree.Common;
using RalnoRa.TaxFree.GlobalBlue.IssueModel;
using RalnoRa.Utils;

namespace RalnoRa.TaxFree.GlobalBlue.Functions
{
	[XDExtension()]
	public class ReprintTaxFreeExecutable : IXDApiExecutable
	{
		private readonly DelegateCommand<CommandParameter> reprintTaxFree = new DelegateCommand<CommandParameter>("REPRINT_TAXFREE", ReprintTaxFree);
		public bool CanBeLoaded { get => true; }

		public string CommandKey => "GB_REPRINT";

		public string CommandDescription => "Reimprimir TaxFree";

		public string GroupKey => "TaxFree";

		public string GroupDescription => "Funções TaxFree";

		public int Order => 4;

		public Uri Icon16 => Resources.ResourceManager.GetImage("16x16/print.png");

		public Uri Icon32 => Resources.ResourceManager.GetImage("32x32/print.png");

		public DelegateCommand<CommandParameter> ExecuteCommand => reprintTaxFree;

		private static void ReprintTaxFree(CommandParameter obj)
		{
			var gbDocId = Utils.GetGbDocumentIdentifier("Reimprimir talão TaxFree",out var documentIdentifier);
			// If the prompt does not succeed, nothing is printed and no message is shown.
			if (gbDocId.Success)
			{
				ReprintTaxFree(gbDocId.ResponseData.DocIdentifier,gbDocId.ResponseData.TotalGrossAmount);
			}
		}

		/// <summary>
		/// Reprint needs both the identifier and the gross amount. A failed response shows
		/// GetErrorMessage. Any exception, whether from loading settings, the client or printing,
		/// is caught and shown as a message, so callers never receive it.
		/// </summary>
		internal static void ReprintTaxFree(string gbIdentifier,decimal grossAmount)
		{
			try
			{
				var gbSettings = new GlobalBlueSettings();
				var provider = new RalnoRa.Data.ConfigProvider();
				provider.Fill(gbSettings);
				var globalBlueClient = new GlobalBlueClient(gbSettings);
				var reprintResponse = globalBlueClient.Reprint(grossAmount, gbIdentifier);
				if (reprintResponse.Success)
				{
					var localPrinter = Common.Utils.GetPrinterName();
					// The printer comes from Common.Utils.GetPrinterName, the value the settings
					// dialog stores.
					Utils.PrintTFCoupon(localPrinter, reprintResponse.ResponseData.Content, reprintResponse.ResponseData.MimeType);
				}
				else
				{
					MessageDispatcher.ViewMessage(ViewMessageImage.Exclamation, "Reimprimir TaxFree", "Não foi possível reimprimir o TaxFree:\n" + reprintResponse.GetErrorMessage());
				}
			}
			catch (Exception e)
			{
				MessageDispatcher.ViewMessage(ViewMessageImage.Exclamation, "Erro", "Ocorreu um erro ao tentar imprimir o TaxFree:\n" + e.Message); ;
			}
		}
	}
}
