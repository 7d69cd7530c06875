/*
 * Adds a menu command that cancels a document together with its GlobalBlue tax-free form. When
 * run, it asks the user for the document through Utils.GetGbDocumentIdentifier. It passes both the
 * local identifier and the GlobalBlue identifier to Utils.DeleteTaxFree. It then shows either the
 * response's errors or a success message.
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
	internal class DeleteTaxFreeExecutable : IXDApiExecutable
	{
		private readonly DelegateCommand<CommandParameter> deleteTaxFree = new DelegateCommand<CommandParameter>("DELETE_TAXFREE", DeleteTaxFree);
		/// <summary>
		/// The command is offered only when XDLicence.IsGC is false.
		/// </summary>
		public bool CanBeLoaded { get => !XDLicence.IsGC; }
		public string CommandKey => "GB_DELETE_TAXFREE";

		public string CommandDescription => "Anular documento e tax free";

		public string GroupKey => "TaxFree";

		public string GroupDescription => "Funções TaxFree";

		public int Order => 5;

		public Uri Icon16 => Resources.ResourceManager.GetImage("16x16/delete.png");

		public Uri Icon32 => Resources.ResourceManager.GetImage("32x32/delete.png");

		public DelegateCommand<CommandParameter> ExecuteCommand => deleteTaxFree;

		private static void DeleteTaxFree(CommandParameter obj)
		{
			// If the prompt does not succeed, for example when the user cancels, the method ends
			// with no message.
			var gbDocumentIdentifier = Utils.GetGbDocumentIdentifier("Anular documento e TaxFree", out var documentIdentifier);
			if (gbDocumentIdentifier.Success)
			{
				var response = Utils.DeleteTaxFree(documentIdentifier,gbDocumentIdentifier.ResponseData);
				// Any entry in ErrorList counts as a failure, and the early return keeps the
				// success message from also appearing.
				if (response.ErrorList.Count > 0)
				{
					response.ShowErrorMessage(false);
					return;
				}
				MessageDispatcher.ViewMessage(ViewMessageImage.Information, "Anular documento e tax free", "Anulação efectuada com sucesso");
			}

		}
	}
}
