/*
 * Sets up the TaxFree add-in. Constructing it prepares the database for the Global Blue provider,
 * then registers a new provider instance with the tax-free manager. The add-in itself supplies a
 * title, no icon and no views.
 */
using RalnoRa.Framework;
using RalnoRa.Plugins;
using RalnoRa.TaxFree.GlobalBlue;

namespace RalnoRa.TaxFree
{
    internal class GCEntryPoint: GCAddinEntryPoint, IEntryPoint
	{
		public GCEntryPoint() {
			// Make sure the database is updated to use the TaxFree provider
			GlobalBlueRepository.InitializeDatabaseSettings();

			// Register provider
			GlobalBlueTaxFreeProvider globalBlueTaxFreeProvider = new GlobalBlueTaxFreeProvider();
			Business.TaxFreeManager.RegisterProvider(globalBlueTaxFreeProvider);
		}

        public override System.Uri Icon32 => null;

        public override string Title => "TaxFree";

        public GCAddinEntryPoint GetEntryPoint() {
            return this;
        }

        public override void RegisterViews(IViewManager manage) {

        }
    }
}
