/*
 * Init prepares GlobalBlueRepository's database settings first, then registers a new
 * GlobalBlueTaxFreeProvider with TaxFreeManager.
 */
using RalnoRa.Business;
using RalnoRa.Entities.TaxFree;

namespace RalnoRa.TaxFree.GlobalBlue
{
    class XDEntryPoint : IXDEntryPoint
    {
        public void Init()
        {
            GlobalBlueRepository.InitializeDatabaseSettings();
            GlobalBlueTaxFreeProvider gbTaxFreeProvider = new GlobalBlueTaxFreeProvider();
            TaxFreeManager.RegisterProvider(gbTaxFreeProvider);
        }
    }
}
