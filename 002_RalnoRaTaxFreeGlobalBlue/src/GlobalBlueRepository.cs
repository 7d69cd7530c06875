/*
 * Keeps a local record of which sales documents have a tax-free cheque, in table
 * GlobalBlueIssuedSales. Each row is keyed by document GUID and holds the cheque identifier, the
 * gross amount and a void flag. InitializeDatabaseSettings creates the table, so it has to have
 * run before the other methods. SaveIdentifier records a cheque and VoidTaxFree flags it void,
 * while the lookups return only rows with IsVoid = 0. All work goes through Db.CurrentDatabase in
 * static methods, and the explicit interface members delegate to them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using RalnoRa.Data;
using RalnoRa.Entities;
using RalnoRa.TaxFree.GlobalBlue.IssueModel;
using RalnoRa.Utils;

namespace RalnoRa.TaxFree.GlobalBlue
{
    internal class GlobalBlueRepository : ITaxFreeRepository<GbDocIdentifier>
    {
        FunctionResponse<DocumentIdentifier> ITaxFreeRepository<GbDocIdentifier>.GetLastIssuedDocument() => GetLastIssuedDocument();

        FunctionResponse<GbDocIdentifier> ITaxFreeRepository<GbDocIdentifier>.TaxFreeWasIssued(int document, int serie, int number) => TaxFreeWasIssued(document, serie, number);

        FunctionResponse<GbDocIdentifier> ITaxFreeRepository<GbDocIdentifier>.TaxFreeWasIssued(Guid documentGuid) => TaxFreeWasIssued(documentGuid);

        public static void SaveIdentifier(Guid documentGuid, string identifier, decimal totalGrossAmount)
        {
            // "replace" overwrites the row of a document whose earlier tax free was voided, so the
            // new identifier and amount are kept and the row is active again.
            var sql = "replace into GlobalBlueIssuedSales(DocumentGuid, GbIdentifier, TotalGrossAmount) values (@docGuid, @gbId,@grossAmount);";
            var parameters = new[]
            {
                Db.CurrentDatabase.CreateParameter("@docGuid", documentGuid),
                Db.CurrentDatabase.CreateParameter("@gbId", identifier),
                Db.CurrentDatabase.CreateParameter("@grossAmount", totalGrossAmount),
            };

            try
            {
                Db.CurrentDatabase.ExecuteCommand(sql, parameters);
            }
            catch (Exception ex)
            {
                // Failures are logged and passed on, so the caller knows the record was not saved.
                Log.Write(ex);
                throw;
            }
        }

        /// <summary>
        /// Success stays false when no active row exists; voided rows are not returned. A failing
        /// query throws.
        /// </summary>
        public static FunctionResponse<GbDocIdentifier> TaxFreeWasIssued(Guid documentGuid)
        {
            var response = new FunctionResponse<GbDocIdentifier>();

            // The GUID is inserted in Guid's default hyphenated lower-case form, and only a row
            // with IsVoid = 0 matches.
            var sql = $"Select GbIdentifier, TotalGrossAmount from globalblueissuedsales where DocumentGuid ='{documentGuid}' and IsVoid = 0;";
            try
            {

                // Columns are read by position: 0 is the identifier and 1 is the amount, matching
                // the select order.
                var row = Db.CurrentDatabase.GetDataRow(sql);

                if (row != null)
                {
                    response.ResponseData = new GbDocIdentifier()
                    {
                        DocIdentifier = row.Field<string>(0),
                        TotalGrossAmount = row.Field<decimal>(1),
                    };
                    response.Success = true;
                }

            }
            catch (Exception ex)
            {
                Log.Write(ex);
                throw;
            }

            return response;
        }

        /// <summary>
        /// Reaches the cheque through DocumentsHeaders.Guid, using the document's type, series and
        /// number. An unknown document or a voided cheque leaves Success false, and a failing query
        /// throws.
        /// </summary>
        public static FunctionResponse<GbDocIdentifier> TaxFreeWasIssued(int documentId, int serieId, int number)
        {
            var response = new FunctionResponse<GbDocIdentifier>();

            var sql = $@"Select 
                                gb.GbIdentifier, gb.TotalGrossAmount from globalblueissuedsales as gb
                            INNER JOIN DocumentsHeaders AS dh ON gb.DocumentGuid = dh.Guid
                            WHERE 
                                dh.DocumentTypeId = {documentId} AND dh.SerieId = {serieId} and dh.Number = {number} and gb.IsVoid = 0;";
            try
            {

                var row = Db.CurrentDatabase.GetDataRow(sql);

                if (row != null)
                {
                    response.ResponseData = new GbDocIdentifier()
                    {
                        DocIdentifier = row.Field<string>(0),
                        TotalGrossAmount = row.Field<decimal>(1),
                    };
                    response.Success = true;
                }

            }
            catch (Exception ex)
            {
                Log.Write(ex);
                throw;
            }

            return response;
        }

        /// <summary>
        /// Marks the row void rather than deleting it, so a later SaveIdentifier for the same
        /// document replaces it. Unlike the other writes, a failure here is logged and not
        /// rethrown.
        /// </summary>
        public static void VoidTaxFree(Guid documentGuid)
        {
            var sql = $"update globalblueissuedsales set isVoid=1 where DocumentGuid ='{documentGuid}';";
            try
            {
                Db.CurrentDatabase.ExecuteCommand(sql);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// For each item key, sums each referenced line's totalnetamount prorated to the referenced
        /// quantity. Example: a line with totalnetamount 30 and quantity 3, referenced for quantity
        /// 2, adds 30 / 3 * 2 = 20. Only references with relationType 1 from the given origin
        /// document count, and rows with ItemType 20 are left out. There is no try block, so query
        /// errors propagate.
        /// </summary>
        public static List<KeyValuePair<string, decimal>> GetTotalGrossAmountByReferenceItem(Guid documentGuid)
        {
            var items = new List<KeyValuePair<string, decimal>>();
            var sql = $@"
                    SELECT 
                        db.ItemKeyId,
                        SUM(db.totalnetamount / db.quantity * dr.quantity) AS totalGrossAmount
                    FROM
                        documentsreferences AS dr
                            INNER JOIN
                        documentsBodys AS db ON dr.OriginDocumentGuid = db.DocumentGuid
                            AND dr.OriginBodyGuid = db.guid
                    WHERE
                        dr.relationType = 1
                            AND dr.OriginDocumentGuid = '{documentGuid}'
                            AND db.ItemType <> 20
                    GROUP BY db.ItemKeyId;";

            var table = Db.CurrentDatabase.GetDataTable(sql);
            // A null table gives no items.
            foreach (DataRow row in table?.Rows ?? new DataTable().Rows)
            {
                items.Add(new KeyValuePair<string, decimal>(row.Field<string>(0), row.Field<decimal>(1)));
            }

            return items;
        }

        /// <summary>
        /// Picks the document of the newest non-voided cheque by creationDate, using id to break
        /// ties. Success stays false when there is none, and query errors propagate.
        /// </summary>
        public static FunctionResponse<DocumentIdentifier> GetLastIssuedDocument()
        {
            var response = new FunctionResponse<DocumentIdentifier>();

            var sql = @"
                    SELECT 
                        dh.DocumentTypeId, dh.SerieId, dh.Number
                    FROM
                        DocumentsHeaders AS dh
                            INNER JOIN
                        GlobalBlueIssuedSales AS gb ON dh.guid = gb.DocumentGuid
                    WHERE gb.IsVoid = 0
                    ORDER BY dh.creationDate DESC , dh.id DESC
                    LIMIT 1;";

            var row = Db.CurrentDatabase.GetDataRow(sql);

            if (row != null)
            {
                response.ResponseData = new DocumentIdentifier(row.Field<int>(0), row.Field<int>(1), row.Field<int>(2));
                response.Success = true;
            }

            return response;
        }

        /// <summary>
        /// The DocumentGuid primary key allows at most one row per document, which the replace in
        /// SaveIdentifier relies on. IsVoid defaults to 0, so new rows start active, and IF NOT
        /// EXISTS leaves an existing table untouched.
        /// </summary>
        public static void InitializeDatabaseSettings()
        {
            var sql = @"
            CREATE TABLE IF NOT EXISTS GlobalBlueIssuedSales (
                DocumentGuid VARCHAR(50) PRIMARY KEY,
                GbIdentifier VARCHAR(50),
                TotalGrossAmount decimal(18,6),
                IsVoid TINYINT NOT NULL DEFAULT(0)
            );";

            //criar a tabela caso não exista
            Db.CurrentDatabase.ExecuteCommand(sql);
        }
    }
}
