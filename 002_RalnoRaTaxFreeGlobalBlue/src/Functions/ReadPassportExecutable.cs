/*
 * Adds a command that reads a passport's machine-readable zone and makes the result the current
 * customer. The reading runs on a dedicated STA thread, and the caller waits for it to finish. The
 * data read is kept in a static TaxFreeSummaryData, which TaxFreeData exposes. If
 * SmartSearchExecutable finds a matching traveller, the customer comes from that match and takes
 * its birth date from the passport. Otherwise SetCustomerFromTaxFreeSumaryData reuses or builds
 * the customer.
 */
using RalnoRa.Entities;
using RalnoRa.Extendable_Interfaces;
using RalnoRa.Framework;
using RalnoRa.TaxFree.Common;
using RalnoRa.Utils;
using System;
using System.Linq;
using System.Threading;

namespace RalnoRa.TaxFree.GlobalBlue.Functions
{
	[XDExtension()]
	public class ReadPassportExecutable : IXDApiExecutable
	{
		/// <summary>
		/// Shared by all instances. It holds the last successful read and is left unchanged when a
		/// read returns null.
		/// </summary>
		private static TaxFreeSummaryData taxFreeSummaryData = null;

		private readonly DelegateCommand<CommandParameter> readPassport = new DelegateCommand<CommandParameter>("ReadPassportMRZ", ReadPassportMRZ);
		public bool CanBeLoaded { get => !XDLicence.IsGC; }

		public string CommandKey => "GB_READ_PASSPORT";

		public string CommandDescription => "Executar a leitura do Passaporte";

		public string GroupKey => "TaxFree";

		public string GroupDescription => "Funções TaxFree";

		public int Order => 2;

		public Uri Icon16 => Common.Utils.GetUri(@"Resources/passport.png");

		public Uri Icon32 => Common.Utils.GetUri(@"Resources/passport.png");

		public DelegateCommand<CommandParameter> ExecuteCommand => readPassport;
		public static TaxFreeSummaryData TaxFreeData
		{
			get => taxFreeSummaryData;
		}
		private static void ReadPassportMRZ(CommandParameter obj)
		{
			Thread NewWindowThread = new Thread(new ThreadStart(() =>
			{
				TextRequest r = new TextRequest();

				var passPortData = Common.Utils.ReadPassportMRZ();
				if (passPortData != null)
				{
					taxFreeSummaryData = new TaxFreeSummaryData()
					{
						Country = passPortData.Country,
						DateOfBirth= passPortData.DateOfBirth,
						DocId = passPortData.DocumentId,
						DocCountry = passPortData.DocumentCountry,
						CustomerName = passPortData.CustomerName
					};
					// The search uses the passport country and document id. A match takes priority
					// over building a customer from the passport alone.
					if (SmartSearchExecutable.SmartSearch(taxFreeSummaryData.Country, taxFreeSummaryData.DocId))
					{
						SmartSearchExecutable.SetCustomerFromTravelerData();
						GlobalVars.GlobalCustomer.DateOfBirth = taxFreeSummaryData.DateOfBirth;
					}
					else
					{
						SetCustomerFromTaxFreeSumaryData();
					}
				}
			}));
			// The thread is set to STA because WPF windows need a single-threaded apartment. Join
			// blocks the caller until the read and the customer update are done.
			NewWindowThread.SetApartmentState(ApartmentState.STA);
			NewWindowThread.Start();
			NewWindowThread.Join();
		}

		internal static void SetCustomerFromTaxFreeSumaryData()
		{
			// Nothing changes if no passport has been read yet.
			if (taxFreeSummaryData == null) return;
			// An existing entity is reused when its IdentificationNumber equals the document id,
			// ignoring case; the first match wins.
			var customer = GlobalVars.GlobalListEntity.FirstOrDefault(x => string.Equals(x.IdentificationNumber, taxFreeSummaryData.DocId, StringComparison.InvariantCultureIgnoreCase));
			if (customer == null) 
			{
				// KeyId "0" marks an entity built on the spot rather than taken from
				// GlobalListEntity.
				customer = new Entity()
				{
					KeyId = "0",
					Name = taxFreeSummaryData.CustomerName,
					IdentificationNumber = taxFreeSummaryData.DocId,
					IdentificationIssuerCountry = taxFreeSummaryData.DocCountry,
					Address = taxFreeSummaryData.Address,
					PostalCode = taxFreeSummaryData.PostalCode,
					State = taxFreeSummaryData.State,
					City = taxFreeSummaryData.State,
					Country = taxFreeSummaryData.Country
				};
			}
			GlobalVars.GlobalCustomer = customer;
		}
	}
}
