-- The stand-in org behind host login.salesforce.com (the connector's alias "salesforce"): who may sign in, the
-- driver's system tables and the org's objects. The tests load it into data/login.salesforce.com.db.
CREATE TABLE SYS_USERS (USER_ID VARCHAR(80), PASSWORD VARCHAR(80), SECURITY_TOKEN VARCHAR(40));
INSERT INTO SYS_USERS VALUES ('etl@example.com', 'secret', 'T0KEN');

CREATE TABLE SYS_TABLES (TABLE_NAME VARCHAR(80), TABLE_TYPE VARCHAR(20), CAN_QUERY BOOLEAN);
INSERT INTO SYS_TABLES VALUES ('Account', 'TABLE', 1), ('AccountFeed', 'TABLE', 0), ('Contact', 'TABLE', 1),
  ('Opportunity', NULL, 1), (NULL, 'TABLE', 1);

CREATE TABLE SYS_TABLE_CONSTRAINTS (CONSTRAINT_NAME VARCHAR(80), TABLE_NAME VARCHAR(80), CONSTRAINT_TYPE VARCHAR(20));
CREATE TABLE SYS_REFERENTIAL_CONSTRAINTS (CONSTRAINT_NAME VARCHAR(80), FIELD VARCHAR(80), RELATED_OBJECT VARCHAR(80),
  RELATED_FIELD VARCHAR(80));
INSERT INTO SYS_TABLE_CONSTRAINTS VALUES ('FK_Contact_Account', 'Contact', 'FOREIGN KEY'),
  ('FK_Contact_Billing', 'Contact', 'FOREIGN KEY'), ('FK_Opportunity_Account', 'Opportunity', 'FOREIGN KEY'),
  ('FK_Account_Parent', 'Account', 'FOREIGN KEY');
INSERT INTO SYS_REFERENTIAL_CONSTRAINTS VALUES ('FK_Contact_Account', 'AccountId', 'Account', 'Id'),
  ('FK_Contact_Billing', 'BillingCode', 'Account', 'AccountNumber'),
  ('FK_Opportunity_Account', 'AccountId', 'Account', 'Id'), ('FK_Account_Parent', 'ParentId', 'Account', 'Id');

CREATE TABLE Account (Id VARCHAR(18), Name VARCHAR(255), NumberOfEmployees INT, AnnualRevenue DECIMAL(18,2),
  CreatedDate DATETIME, AccountNumber VARCHAR(40), ParentId VARCHAR(18));
INSERT INTO Account VALUES
  ('001A', 'Acme', 50, 1000.5, '2020-03-01T10:00:00', 'A-1', NULL),
  ('001B', 'O''Brien Ltd', 120, 250.25, '2021-06-15T08:30:00', 'A-2', '001A'),
  ('001C', 'Globex', 800, 99000, '2022-01-01T00:00:00', 'A-3', NULL);
CREATE TABLE Contact (Id VARCHAR(18), AccountId VARCHAR(18), BillingCode VARCHAR(40), LastName VARCHAR(80));
CREATE TABLE Opportunity (Id VARCHAR(18), AccountId VARCHAR(18), Amount DECIMAL(18,2));
