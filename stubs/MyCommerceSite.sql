-- Sample site MyCommerceSite for the stand-ins: the Commerce Server admin rows of its "Biz Data Service" resource,
-- its profile store (UserObject) and the Sitecore core database's Users table, all in one database file.
-- Load it with: sqlite3 sample.db < stubs/MyCommerceSite.sql (the connection strings below name sample.db).
CREATE TABLE SiteResources (Site TEXT, Resource TEXT, Property TEXT, Value TEXT);
INSERT INTO SiteResources VALUES
  ('MyCommerceSite', 'Biz Data Service', 's_ProfileServiceConnectionString', 'Data Source=sample.db'),
  ('MyCommerceSite', 'Biz Data Service', 's_CommerceProviderConnectionString', 'Data Source=sample.db'),
  ('MyCommerceSite', 'Biz Data Service', 's_BizDataStoreConnectionString', 'Data Source=sample.db');

CREATE TABLE UserObject ("GeneralInfo.user_id" TEXT PRIMARY KEY, "GeneralInfo.email_address" TEXT,
  "GeneralInfo.logon_name" TEXT, "GeneralInfo.first_name" TEXT, "GeneralInfo.last_name" TEXT, "GeneralInfo.external_id" TEXT);
INSERT INTO UserObject VALUES
  ('{6f1c0a52-0001-4c1e-9a51-2a1d3b7c0001}', 'ann@example.com', 'ann', 'Ann', 'Archer', '{3b8e5d21-7a44-4f0e-8c1d-9e2f6a7b0001}'),
  ('{6f1c0a52-0002-4c1e-9a51-2a1d3b7c0002}', 'ben@example.com', 'ben', 'Ben', 'Baker', NULL),
  ('{6f1c0a52-0003-4c1e-9a51-2a1d3b7c0003}', 'cleo@example.com', 'cleo', 'Cleo', 'Carter', ''),
  ('{6f1c0a52-0004-4c1e-9a51-2a1d3b7c0004}', 'dan@example.com', 'dan', 'Dan', 'Dixon', NULL);

CREATE TABLE Users (Id TEXT PRIMARY KEY, UserName TEXT NOT NULL UNIQUE COLLATE NOCASE, Email TEXT);
INSERT INTO Users VALUES ('{3b8e5d21-7a44-4f0e-8c1d-9e2f6a7b0001}', 'CommerceUsers\ann@example.com', 'ann@example.com');
