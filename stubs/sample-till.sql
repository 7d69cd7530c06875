-- Sample till database of the host stand-in (see README): the host tables and lists the plug-in
-- reads, a few invoices, and the state that issuing on a Windows till leaves behind.
CREATE TABLE IF NOT EXISTS HostSettings (Id VARCHAR(100), SecondaryId VARCHAR(100), Value TEXT, PRIMARY KEY (Id, SecondaryId));
CREATE TABLE IF NOT EXISTS DocumentTypes (Id INT PRIMARY KEY, KeyId VARCHAR(10), Description VARCHAR(100), DocumentType INT, InvoiceType VARCHAR(10));
CREATE TABLE IF NOT EXISTS DocumentSeries (Id INT PRIMARY KEY, Description VARCHAR(100), Inactive TINYINT(1));
CREATE TABLE IF NOT EXISTS Customers (KeyId VARCHAR(20) PRIMARY KEY, Name VARCHAR(100), IdentificationNumber VARCHAR(50), IdentificationIssuerCountry VARCHAR(2),
  Address VARCHAR(100), PostalCode VARCHAR(20), City VARCHAR(50), Country VARCHAR(2), BirthDate DATE);
CREATE TABLE IF NOT EXISTS TaxCodes (Id INT PRIMARY KEY, TaxCodeId INT, TaxRegionId INT, IsSecondary TINYINT(1), Tax DECIMAL(18,6), TaxCode VARCHAR(10), TaxType INT,
  Description VARCHAR(100), DocumentDescription VARCHAR(100), ExemptionKeyId VARCHAR(10));
CREATE TABLE IF NOT EXISTS DocumentsHeaders (Id INT AUTO_INCREMENT PRIMARY KEY, Guid VARCHAR(50) UNIQUE, DocumentTypeId INT, SerieId INT, Number INT, CreationDate DATETIME,
  EntityKeyId VARCHAR(20), EntityName VARCHAR(100), TotalAmount DECIMAL(18,6), IsVoid TINYINT(1) NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS DocumentsBodys (Guid VARCHAR(50) PRIMARY KEY, DocumentGuid VARCHAR(50), ItemKeyId VARCHAR(50), Description VARCHAR(100), Quantity DECIMAL(18,6),
  TotalNetAmount DECIMAL(18,6), ItemType INT, TaxCodeId INT);
CREATE TABLE IF NOT EXISTS DocumentsReferences (Guid VARCHAR(50) PRIMARY KEY, DocumentGuid VARCHAR(50), OriginDocumentGuid VARCHAR(50), OriginBodyGuid VARCHAR(50),
  RelationType INT, Quantity DECIMAL(18,6));
CREATE TABLE IF NOT EXISTS DocumentsPayments (Guid VARCHAR(50) PRIMARY KEY, DocumentGuid VARCHAR(50), PaymentMechanism VARCHAR(20), PaymentTypeId INT);
CREATE TABLE IF NOT EXISTS GlobalBlueIssuedSales (
    DocumentGuid VARCHAR(50) PRIMARY KEY,
    GbIdentifier VARCHAR(50),
    TotalGrossAmount decimal(18,6),
    IsVoid TINYINT NOT NULL DEFAULT(0)
);

INSERT IGNORE INTO DocumentTypes VALUES (1, 'FT', 'Fatura', 0, 'FT'), (2, 'FS', 'Fatura simplificada', 0, 'FS'), (3, 'NC', 'Nota de crédito', 0, 'NC'),
  (4, 'GT', 'Guia de transporte', 1, 'GT');
INSERT IGNORE INTO DocumentSeries VALUES (1, 'Loja 2026', 0), (2, 'Loja 2025', 1);
INSERT IGNORE INTO Customers VALUES ('1', 'Consumidor final', '', 'PT', '', '', '', 'PT', NULL),
  ('2', 'Hans Muster', 'C01X00T47', 'DE', 'Heidestrasse 17', '51147', 'Köln', 'DE', '1975-03-12'),
  ('3', 'Erika Mustermann', 'T22000129', 'DE', 'Heidestrasse 17', '51147', 'Köln', 'DE', '1964-08-12');
INSERT IGNORE INTO TaxCodes VALUES (1, 1, 1, 0, 23, 'NOR', 1, 'Taxa normal', 'IVA 23%', NULL), (2, 2, 1, 0, 13, 'INT', 1, 'Taxa intermédia', 'IVA 13%', NULL);

-- FT 1/1 and FT 1/2 have tax free cheques (the service stand-in's sample cheques); FT 1/3 has none
-- and is dated today on each load, so that the same-day rule lets it be issued.
INSERT IGNORE INTO DocumentsHeaders (Guid, DocumentTypeId, SerieId, Number, CreationDate, EntityKeyId, EntityName, TotalAmount) VALUES
  ('a1000000-0000-0000-0000-000000000001', 1, 1, 1, '2026-12-01 10:00:00', '2', 'Hans Muster', 246.00),
  ('a1000000-0000-0000-0000-000000000002', 1, 1, 2, '2026-12-02 11:30:00', '3', 'Erika Mustermann', 369.00),
  ('a1000000-0000-0000-0000-000000000003', 1, 1, 3, '2026-12-03 16:45:00', '2', 'Hans Muster', 123.00),
  ('a1000000-0000-0000-0000-000000000004', 4, 1, 1, '2026-12-03 17:00:00', '1', 'Consumidor final', 0);
UPDATE DocumentsHeaders SET CreationDate = NOW() WHERE Guid = 'a1000000-0000-0000-0000-000000000003';
INSERT IGNORE INTO DocumentsBodys VALUES
  ('b1000000-0000-0000-0000-000000000001', 'a1000000-0000-0000-0000-000000000001', 'CASACO', 'Casaco de lã', 1, 200.00, 0, 1),
  ('b1000000-0000-0000-0000-000000000002', 'a1000000-0000-0000-0000-000000000002', 'RELOGIO', 'Relógio', 1, 300.00, 0, 1),
  ('b1000000-0000-0000-0000-000000000003', 'a1000000-0000-0000-0000-000000000003', 'LENCO', 'Lenço', 1, 100.00, 0, 1);
INSERT IGNORE INTO DocumentsPayments VALUES
  ('c1000000-0000-0000-0000-000000000001', 'a1000000-0000-0000-0000-000000000001', 'CreditCard', 2),
  ('c1000000-0000-0000-0000-000000000002', 'a1000000-0000-0000-0000-000000000002', 'Cash', 1),
  ('c1000000-0000-0000-0000-000000000003', 'a1000000-0000-0000-0000-000000000003', 'CreditCard', 2),
  ('c1000000-0000-0000-0000-000000000004', 'a1000000-0000-0000-0000-000000000003', 'Cash', 1);
INSERT IGNORE INTO GlobalBlueIssuedSales (DocumentGuid, GbIdentifier, TotalGrossAmount) VALUES
  ('a1000000-0000-0000-0000-000000000001', '700000000001', 246.00),
  ('a1000000-0000-0000-0000-000000000002', '700000000002', 369.00);
