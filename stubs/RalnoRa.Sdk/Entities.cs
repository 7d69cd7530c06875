// Stand-in for the host program's SDK (entities): only the members the plug-in uses. See README.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RalnoRa.Entities
{
    public class FunctionResponse
    {
        public FunctionResponse() { }
        public FunctionResponse(bool success) { Success = success; }

        public bool Success { get; set; }
        public List<string> ErrorList { get; } = new List<string>();

        public void AppendError(string error)
        {
            ErrorList.Add(error);
            Success = false;
        }

        public void AppendError(Exception exception) => AppendError(exception.Message);

        public void Merge(FunctionResponse other)
        {
            ErrorList.AddRange(other.ErrorList);
            Success = Success && other.Success;
        }

        public string GetErrorMessage() => string.Join(Environment.NewLine, ErrorList);

        public void ShowErrorMessage(bool asWarning) => Framework.MessageDispatcher.ViewMessage(asWarning ? Framework.ViewMessageImage.Exclamation : Framework.ViewMessageImage.Error, "Erro", GetErrorMessage());
    }

    public class FunctionResponse<T> : FunctionResponse
    {
        public FunctionResponse() { }
        public FunctionResponse(bool success) : base(success) { }
        public T ResponseData { get; set; }
    }

    public interface IConfig
    {
        string Id { get; }
        string SecondaryId { get; }
        string Serialize();
        bool Deserialize(string objectString);
    }

    public class TaxFreeSettings : IConfig
    {
        public string Id => "TaxFreeSettings";
        public string SecondaryId => Utils.IniFile.Terminal.ToString();
        public IConfig ProviderSettings { get; set; }
        public string Serialize() => JsonConvert.SerializeObject(this);

        // The provider settings are an interface and are kept by the provider on their own.
        public bool Deserialize(string objectString)
        {
            try { return JObject.Parse(objectString) != null; } catch { return false; }
        }
    }

    public class DocumentIdentifier
    {
        public DocumentIdentifier(int type, int series, int number) { Type = type; Series = series; Number = number; }
        public int Type { get; set; }
        public int Series { get; set; }
        public int Number { get; set; }
        public string StringIdentifier => $"{Utils.GlobalVars.GlobalListXConfigDocumentsTypes.FirstOrDefault(x => x.Id == Type)?.KeyId} {Series}/{Number}";
    }

    public class TaxFreeSummaryData
    {
        public string Country { get; set; }
        public DateTime DateOfBirth { get; set; }
        public string DocId { get; set; }
        public string DocCountry { get; set; }
        public string CustomerName { get; set; }
        public string Vat { get; set; }
        public string Address { get; set; }
        public string PostalCode { get; set; }
        public string State { get; set; }
    }

    public class TaxRate
    {
        public int Id { get; set; }
        public decimal Tax { get; set; }
        public string TaxCode { get; set; }
        public int TaxType { get; set; }
        public string Description { get; set; }
        public string DocumentDescription { get; set; }
        public string ExemptionKeyId { get; set; }
    }

    public class TaxValue : TaxRate
    {
        public decimal TaxAmount { get; set; }
        public decimal TaxIncidenceAmount { get; set; }
        public decimal TaxTotalAmount { get; set; }
        public int SecondaryId { get; set; }
        public decimal SecondaryTax { get; set; }
    }

    public class Entity
    {
        public string KeyId { get; set; }
        public string Name { get; set; }
        public string IdentificationNumber { get; set; }
        public string IdentificationIssuerCountry { get; set; }
        public string Address { get; set; }
        public string PostalCode { get; set; }
        public string State { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
        public DateTime DateOfBirth { get; set; }
        public string MobilePhone1 { get; set; }
        public string Email1 { get; set; }
        public bool Gender { get; set; }
    }

    public class XConfigDocumentType
    {
        public int Id { get; set; }
        public string KeyId { get; set; }
        public string Description { get; set; }
        /// <summary>0 for sale documents.</summary>
        public int DocumentType { get; set; }
        public string InvoiceType { get; set; }
        public bool IsFiscalSaleDocument(bool includeCreditNotes) => DocumentType == 0 && (includeCreditNotes || InvoiceType != "NC");
    }

    public class XConfigDocumentSerie
    {
        public int Id { get; set; }
        public string Description { get; set; }
        public bool Inactive { get; set; }
    }

    public enum DocumentRelationType { None = 0, Origin = 1 }
    public enum ItemType { Product = 0, Service = 20 }
    public enum PaymentMechanism { Cash, Cheque, CreditCard, DebitCard, Other }

    public class DocumentReferenceBE
    {
        public Guid OriginDocumentGuid { get; set; }
        public DocumentRelationType RelationType { get; set; }
    }

    public class ItemTransactionDocument
    {
        public Guid Guid { get; set; } = Guid.NewGuid();
        public XConfigDocumentType TypeEntity { get; set; }
    }

    public class SalesDocument : ItemTransactionDocument
    {
        public bool IsNew { get; set; }
        public DateTime CreateDate { get; set; }
        public string DocumentIdentifier { get; set; }
        public string SignatureStampPT { get; set; }
        public Entity Entity { get; set; }
        public string EntityName { get; set; }
        public string ClientVat { get; set; }
        public Entity SalesMan { get; set; }
        public SalesDocumentExtraInfo ExtraInfo { get; set; } = new SalesDocumentExtraInfo();
        public PostalAddress Address { get; set; } = new PostalAddress();
        public TaxRegion TaxRegion { get; set; } = new TaxRegion { Id = 1 };
        public decimal TotalAmount { get; set; }
        public decimal TotalNetAmount { get; set; }
        public decimal TotalTaxAmount { get; set; }
        public List<SalesDocumentDetail> Details { get; set; } = new List<SalesDocumentDetail>();
        public List<InvoicePaymentDetailsBE> PaymentDetails { get; set; } = new List<InvoicePaymentDetailsBE>();
        public List<DocumentReferenceBE> DocumentReferences { get; set; } = new List<DocumentReferenceBE>();
    }

    public class SalesDocumentExtraInfo
    {
        public Entity InvoiceEntity { get; set; }
        public int IdentificationDocumentType { get; set; }
        public string CustomerIdentificationNumber { get; set; }
        public string CustomerIdentificationIssuerCountry { get; set; }
        public string CustomerResidenceCountry { get; set; }
        public DateTime CustomerBirthDate { get; set; }
    }

    public class PostalAddress
    {
        public string Line1 { get; set; }
        public string StateOrProvince { get; set; }
        public string PostalCode { get; set; }
        public string City { get; set; }
    }

    public class TaxRegion
    {
        public int Id { get; set; }
    }

    public class SalesDocumentDetail
    {
        public Item Item { get; set; } = new Item();
        public ItemGroup ItemGroup { get; set; } = new ItemGroup();
        public string ItemKeyId { get; set; }
        public string Description { get; set; }
        public decimal Quantity { get; set; }
        public decimal TotalNetAmount { get; set; }
    }

    public class Item
    {
        public int ItemType { get; set; }
        /// <summary>Tax code id of the item's first tax.</summary>
        public int Tax1 { get; set; }
    }

    public class ItemGroup
    {
        public int TaxFreeClassification { get; set; }
    }

    public class InvoicePaymentDetailsBE
    {
        public string PaymentMechanism { get; set; }
        public int? PaymentTypeId { get; set; }
        public object PaymentType() => PaymentTypeId;
    }

    public class DocumentHeaderBE
    {
        public Guid Guid { get; set; }
        public DateTime CreationDate { get; set; }
    }

    public class DocumentBodyBE { }
}
