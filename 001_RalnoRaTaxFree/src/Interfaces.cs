using System;
using RalnoRa.Entities;

namespace RalnoRa.TaxFree
{
    public interface ITaxFreeIdentifier
    {
        string Identifier { get; }
    }

    public interface ITaxFreeRepository<T> where T : ITaxFreeIdentifier
    {
        /// <summary>
        /// Both TaxFreeWasIssued overloads report through Success whether a TaxFree exists for the
        /// given document.
        /// </summary>
        FunctionResponse<DocumentIdentifier> GetLastIssuedDocument();

        /// <returns>If returns false the document dont have a TaxFree issued </returns>
        FunctionResponse<T> TaxFreeWasIssued(int document, int serie, int number);

        /// <returns>If returns false the document dont have a TaxFree issued </returns>
        FunctionResponse<T> TaxFreeWasIssued(Guid documentGuid);
    }
}
