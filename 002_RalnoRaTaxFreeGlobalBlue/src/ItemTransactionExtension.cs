using System.Collections.Generic;
using System.Linq;
using RalnoRa.Entities;
using RalnoRa.Data;
using RalnoRa.Utils;

namespace RalnoRa.TaxFree.GlobalBlue
{
    /// <summary>
    /// Hooks document validation so that deleting a sale or saving a credit note cancels the linked
    /// refund cheque.
    /// </summary>
    public class ItemTransactionExtension : RalnoRa.Plugins.IEntityExtensions<ItemTransactionDocument>
    {
        public void Finalize(RalnoRa.Framework.ViewModelBase<ItemTransactionDocument> viewModel)
        {

        }

        public void Initialize(RalnoRa.Framework.ViewModelBase<ItemTransactionDocument> viewModel)
        {

        }

        public void OnCreate(ItemTransactionDocument entity)
        {

        }

        public void OnDelete(ItemTransactionDocument entity)
        {

        }

        public void OnSaved(ItemTransactionDocument entity, bool isNew)
        {

        }

        public FunctionResponse OnValidating(ItemTransactionDocument entity, bool forDelete)
        {
            var response = new FunctionResponse(true); //do not block other operations by default

            //verificar se o plugin se aplica a este tipo de documento
            if (entity.TypeEntity.DocumentType != 0)
                return response;

            // The delete path casts to SalesDocument without checking the type, so any other
            // subtype throws here.
            if (forDelete)
            {
                return Utils.DeleteTaxFree((SalesDocument)entity);
            }

            // "NC" marks a credit note; other sales documents pass validation unchanged.
            if (entity is SalesDocument document && document.TypeEntity.InvoiceType == "NC")
            {
                return ReturnTaxFree(document);
            }

            return response;
        }

        /// <summary>
        /// For each origin document referenced by the credit note that has a recorded cheque, voids
        /// that cheque at the service, passing the credit note identifier. The loop stops at the
        /// first failure, so later cheques are not voided, and that failure blocks the save.
        /// </summary>
        private FunctionResponse ReturnTaxFree(SalesDocument document)
        {
            var response = new FunctionResponse(true);

            var references = new List<DocumentReferenceBE>();
            var reason = string.Empty;
            try
            {
                references = document.DocumentReferences.Where(x => x.RelationType == DocumentRelationType.Origin).ToList();
                reason = document.DocumentIdentifier;

                //verify if a credit note has references to a receipt with tax free
                if (references != null && references.Count > 0)
                {
                    var configProvider = new ConfigProvider();
                    var globalblueSettings = new GlobalBlueSettings();
                    configProvider.Fill(globalblueSettings);

                    var client = new GlobalBlueClient(globalblueSettings);

                    var groupReferencesByDocument = references.GroupBy(x => x.OriginDocumentGuid);
                    foreach (var group in groupReferencesByDocument)
                    {
                        // Sales with no active recorded cheque are skipped without error; a failed
                        // lookup throws.
                        var identifier = GlobalBlueRepository.TaxFreeWasIssued(group.Key);

                        if ((identifier != null) && identifier.Success)
                        {
                            var responseVoid = client.Void(identifier.ResponseData.TotalGrossAmount, identifier.ResponseData.DocIdentifier, reason);

                            if ((responseVoid != null) && !responseVoid.Success)
                            {
                                response.AppendError("Não foi possível anular o TaxFree associado a este documento.\n" + responseVoid.GetErrorMessage());
                                break;
                            }
                            // Once the service confirms, the local record is marked void, as on delete.
                            GlobalBlueRepository.VoidTaxFree(group.Key);
                        }

                    }
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions are logged and block the save, since the cheque may still be active.
                Log.Write(ex);
                response.AppendError("Não foi possível anular o TaxFree associado a este documento.\n" + ex.Message);
            }

            return response;
        }
    }
}
