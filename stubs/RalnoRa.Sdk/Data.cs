// Stand-in for the host program's SDK (data): its database on MariaDB and its providers. See README.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using MySqlConnector;
using RalnoRa.Entities;
using RalnoRa.Utils;

namespace RalnoRa.Data
{
    public class Db
    {
        public static Db CurrentDatabase { get; } = new Db(IniFile.Get("Database"));

        readonly string connectionString;

        public Db(string connectionString) { this.connectionString = connectionString; }

        public DbParameter CreateParameter(string name, object value) => new MySqlParameter(name, value is Guid guid ? guid.ToString() : value);

        public int ExecuteCommand(string sql, params DbParameter[] parameters)
        {
            using (var connection = Open())
            using (var command = Command(connection, sql, parameters))
                return command.ExecuteNonQuery();
        }

        public DataTable GetDataTable(string sql, params DbParameter[] parameters)
        {
            using (var connection = Open())
            using (var command = Command(connection, sql, parameters))
            using (var reader = command.ExecuteReader())
            {
                var table = new DataTable();
                table.Load(reader);
                return table;
            }
        }

        /// <summary>The first row, or null when there is none.</summary>
        public DataRow GetDataRow(string sql, params DbParameter[] parameters) => GetDataTable(sql, parameters).Rows.Cast<DataRow>().FirstOrDefault();

        MySqlConnection Open()
        {
            var connection = new MySqlConnection(connectionString);
            connection.Open();
            return connection;
        }

        static MySqlCommand Command(MySqlConnection connection, string sql, DbParameter[] parameters)
        {
            var command = new MySqlCommand(sql, connection);
            command.Parameters.AddRange(parameters);
            return command;
        }
    }

    /// <summary>Keeps each setting as its Serialize() text, keyed by Id and SecondaryId.</summary>
    public class ConfigProvider
    {
        public bool Get(IConfig config) => Fill(config);

        public bool Fill(IConfig config)
        {
            var row = Db.CurrentDatabase.GetDataRow("SELECT Value FROM HostSettings WHERE Id = @id AND SecondaryId = @secondaryId", Keys(config));
            return row != null && config.Deserialize(row.Field<string>(0));
        }

        public void Save(IConfig config)
        {
            Db.CurrentDatabase.ExecuteCommand("REPLACE INTO HostSettings (Id, SecondaryId, Value) VALUES (@id, @secondaryId, @value)",
                Keys(config).Append(Db.CurrentDatabase.CreateParameter("@value", config.Serialize())).ToArray());
        }

        static DbParameter[] Keys(IConfig config) => new[]
        {
            Db.CurrentDatabase.CreateParameter("@id", config.Id),
            Db.CurrentDatabase.CreateParameter("@secondaryId", config.SecondaryId ?? string.Empty)
        };
    }

    public class SalesDocumentProvider
    {
        const string Header = "SELECT Guid, DocumentTypeId, SerieId, Number, CreationDate, EntityKeyId, EntityName, TotalAmount FROM DocumentsHeaders";

        public T Get<T>(Guid guid) where T : SalesDocument, new() => Read<T>(Header + " WHERE Guid = @guid", Db.CurrentDatabase.CreateParameter("@guid", guid));

        public T Get<T>(DocumentIdentifier identifier) where T : SalesDocument, new() =>
            Read<T>(Header + " WHERE DocumentTypeId = @type AND SerieId = @serie AND Number = @number",
                Db.CurrentDatabase.CreateParameter("@type", identifier.Type),
                Db.CurrentDatabase.CreateParameter("@serie", identifier.Series),
                Db.CurrentDatabase.CreateParameter("@number", identifier.Number));

        /// <summary>Throws when the document does not exist or is already void.</summary>
        public void Void(SalesDocument document)
        {
            if (Db.CurrentDatabase.ExecuteCommand("UPDATE DocumentsHeaders SET IsVoid = 1 WHERE Guid = @guid AND IsVoid = 0", Db.CurrentDatabase.CreateParameter("@guid", document.Guid)) == 0)
                throw new InvalidOperationException("O documento não existe ou já está anulado.");
        }

        static T Read<T>(string sql, params DbParameter[] parameters) where T : SalesDocument, new()
        {
            var row = Db.CurrentDatabase.GetDataRow(sql, parameters) ?? throw new KeyNotFoundException("Documento não encontrado.");
            var type = GlobalVars.GlobalListXConfigDocumentsTypes.First(x => x.Id == row.Field<int>("DocumentTypeId"));
            var customer = GlobalVars.GlobalListEntity.FirstOrDefault(x => x.KeyId == row.Field<string>("EntityKeyId"));
            var document = new T
            {
                Guid = Guid.Parse(row.Field<string>("Guid")),
                TypeEntity = type,
                DocumentIdentifier = new DocumentIdentifier(type.Id, row.Field<int>("SerieId"), row.Field<int>("Number")).StringIdentifier,
                CreateDate = row.Field<DateTime>("CreationDate"),
                Entity = customer,
                EntityName = row.Field<string>("EntityName"),
                Address = new PostalAddress { Line1 = customer?.Address, StateOrProvince = customer?.State, PostalCode = customer?.PostalCode, City = customer?.City },
                TotalAmount = row.Field<decimal>("TotalAmount"),
                ExtraInfo = new SalesDocumentExtraInfo
                {
                    CustomerIdentificationNumber = customer?.IdentificationNumber,
                    CustomerIdentificationIssuerCountry = customer?.IdentificationIssuerCountry,
                    CustomerResidenceCountry = customer?.Country,
                    CustomerBirthDate = customer?.DateOfBirth ?? default
                }
            };
            // The document's rows in a table keyed by DocumentGuid.
            DataRowCollection Rows(string sql) => Db.CurrentDatabase.GetDataTable(sql, Db.CurrentDatabase.CreateParameter("@guid", document.Guid)).Rows;
            foreach (DataRow body in Rows("SELECT ItemKeyId, Description, Quantity, TotalNetAmount, ItemType, TaxCodeId FROM DocumentsBodys WHERE DocumentGuid = @guid"))
            {
                document.Details.Add(new SalesDocumentDetail
                {
                    ItemKeyId = body.Field<string>(0),
                    Description = body.Field<string>(1),
                    Quantity = body.Field<decimal>(2),
                    TotalNetAmount = body.Field<decimal>(3),
                    Item = new Item { ItemType = body.Field<int>(4), Tax1 = body.Field<int>(5) }
                });
            }
            document.TotalNetAmount = document.Details.Sum(x => x.TotalNetAmount);
            document.TotalTaxAmount = document.TotalAmount - document.TotalNetAmount;
            foreach (DataRow payment in Rows("SELECT PaymentMechanism, PaymentTypeId FROM DocumentsPayments WHERE DocumentGuid = @guid"))
                document.PaymentDetails.Add(new InvoicePaymentDetailsBE { PaymentMechanism = payment.Field<string>(0), PaymentTypeId = payment.Field<int?>(1) });
            foreach (DataRow reference in Rows("SELECT OriginDocumentGuid, RelationType FROM DocumentsReferences WHERE DocumentGuid = @guid"))
            {
                document.DocumentReferences.Add(new DocumentReferenceBE
                {
                    OriginDocumentGuid = Guid.Parse(reference.Field<string>(0)),
                    RelationType = (DocumentRelationType)reference.Field<int>(1)
                });
            }
            return document;
        }
    }

    public class TaxCodeProvider
    {
        public TaxRate GetPrimaryTax(int taxCodeId, int taxRegionId) => Read(taxCodeId, taxRegionId, false);

        public TaxRate GetSecondaryTax(int taxCodeId, int taxRegionId) => Read(taxCodeId, taxRegionId, true);

        static TaxRate Read(int taxCodeId, int taxRegionId, bool secondary)
        {
            var row = Db.CurrentDatabase.GetDataRow("SELECT Id, Tax, TaxCode, TaxType, Description, DocumentDescription, ExemptionKeyId FROM TaxCodes WHERE TaxCodeId = @code AND TaxRegionId = @region AND IsSecondary = @secondary",
                Db.CurrentDatabase.CreateParameter("@code", taxCodeId),
                Db.CurrentDatabase.CreateParameter("@region", taxRegionId),
                Db.CurrentDatabase.CreateParameter("@secondary", secondary));
            return row == null ? null : new TaxRate
            {
                Id = row.Field<int>(0),
                Tax = row.Field<decimal>(1),
                TaxCode = row.Field<string>(2),
                TaxType = row.Field<int>(3),
                Description = row.Field<string>(4),
                DocumentDescription = row.Field<string>(5),
                ExemptionKeyId = row.Field<string>(6)
            };
        }
    }

    public static class Calculate
    {
        /// <summary>The net price with the tax code's primary rate of the default region added.</summary>
        public static decimal CalculateTaxIncludedPrice(decimal netPrice, int taxCodeId)
        {
            var tax = new TaxCodeProvider().GetPrimaryTax(taxCodeId, 1);
            return netPrice * (1 + (tax?.Tax ?? 0) / 100m);
        }
    }
}
