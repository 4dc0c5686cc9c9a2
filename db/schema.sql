-- Every schema, table and view that the program reads or writes (MariaDB).
-- Loaded by .ci/run, by the start command and by the tests' setup; it may be loaded again at any time.
CREATE DATABASE IF NOT EXISTS kdcbilling;
CREATE DATABASE IF NOT EXISTS billing;
CREATE DATABASE IF NOT EXISTS telbelia_global;
CREATE USER IF NOT EXISTS 'billing'@'localhost' IDENTIFIED BY 'billing';
GRANT ALL PRIVILEGES ON *.* TO 'billing'@'localhost' WITH GRANT OPTION;

-- == framework ==

-- == remittances, RA errors, eligibility, statistics ==
-- RA line <-> service line: an RA line (kdcbilling.ra_line) belongs to every service line with the
-- same Provider, Medicaid and ServiceDate (date only), the ServiceLineKey {Provider, Medicaid,
-- Date} in code. The RA code reads the service-line table as Mapper.Table(typeof(ServiceLine))
-- with columns Id, Provider, Medicaid, ServiceDate (DATE), Paid, DB and Units.
-- Recent RA lines are the lines of remittances (kdcbilling.ra) whose RADate is 7 days back or
-- later; RARecentLineFacade.UpdateServiceLines sets the Paid column of the period's service lines
-- that have one to the sum of Paid over all their PAID and VOID RA lines.
DROP TABLE IF EXISTS kdcbilling.ra;
CREATE TABLE kdcbilling.ra (
  Id INT AUTO_INCREMENT PRIMARY KEY,
  RADate DATE NOT NULL,
  Paid DECIMAL(12,2) NOT NULL,
  PaidCount INT NOT NULL,
  Charged DECIMAL(12,2) NOT NULL,
  ChargedCount INT NOT NULL
);
DROP TABLE IF EXISTS kdcbilling.ra_line;
CREATE TABLE kdcbilling.ra_line (
  Id INT AUTO_INCREMENT PRIMARY KEY,
  RemittanceId INT NOT NULL,
  Status VARCHAR(20),
  Medicaid VARCHAR(20),
  ICN BIGINT UNSIGNED NOT NULL,
  Adjusted BIGINT UNSIGNED,
  Provider VARCHAR(20),
  Charged DECIMAL(12,2) NOT NULL,
  Paid DECIMAL(12,2) NOT NULL,
  ProcedureCode VARCHAR(10),
  Modifier VARCHAR(10),
  Units DECIMAL(10,2) NOT NULL,
  ServiceDate DATE NOT NULL,
  EOB VARCHAR(200),
  Remarks VARCHAR(200),
  AdjustmentReason VARCHAR(50),
  ICD VARCHAR(20),
  PA VARCHAR(30),
  KEY ra_line_service (Provider, Medicaid, ServiceDate),
  KEY ra_line_remittance (RemittanceId)
);
DROP TABLE IF EXISTS kdcbilling.ra_error;
CREATE TABLE kdcbilling.ra_error (
  Code VARCHAR(20) PRIMARY KEY,
  Description VARCHAR(500)
);
-- One row per member and date; FastInsertOnDuplicateUpdate updates on this key.
DROP TABLE IF EXISTS kdcbilling.eligibility;
CREATE TABLE kdcbilling.eligibility (
  member VARCHAR(20) NOT NULL,
  date DATE NOT NULL,
  eligible TINYINT(1) NOT NULL,
  LastName VARCHAR(60),
  FirstName VARCHAR(60),
  MiddleName VARCHAR(60),
  DOB DATE,
  Sex VARCHAR(1),
  Address1 VARCHAR(100),
  Address2 VARCHAR(100),
  City VARCHAR(60),
  State VARCHAR(2),
  Zip VARCHAR(10),
  Codes VARCHAR(200),
  PRIMARY KEY (member, date)
);
DROP VIEW IF EXISTS kdcbilling.vlasteligibility;
CREATE VIEW kdcbilling.vlasteligibility AS
  SELECT member AS medicaid, MAX(date) AS lastdate FROM kdcbilling.eligibility GROUP BY member;
DROP TABLE IF EXISTS telbelia_global.client;
CREATE TABLE telbelia_global.client (
  medicaid VARCHAR(20) PRIMARY KEY,
  eligible TINYINT(1),
  eligibilitydate DATE
);
DROP TABLE IF EXISTS billing.icn_claims_ra;
CREATE TABLE billing.icn_claims_ra (
  ICN VARCHAR(30) PRIMARY KEY,
  MemberID VARCHAR(20),
  Provider VARCHAR(20),
  RaDate DATE,
  StartDate DATE,
  ThroughDate DATE,
  Amount DECIMAL(12,2),
  Billed DECIMAL(12,2),
  Status VARCHAR(30),
  Remarks VARCHAR(500),
  ClaimAdjustmentRemarks VARCHAR(1000),
  LQRemarks VARCHAR(500),
  ProcedureCode VARCHAR(10)
);
-- Claim reports pasted from the clipboard (ReportClaim).
DROP TABLE IF EXISTS billing.remittance_advice;
CREATE TABLE billing.remittance_advice (
  ICN VARCHAR(30) PRIMARY KEY,
  Medicaid VARCHAR(20),
  Provider VARCHAR(20),
  ServiceDate DATE,
  Billed DECIMAL(12,2),
  Paid DECIMAL(12,2),
  Status VARCHAR(30)
);
DROP TABLE IF EXISTS billing.remittance;
CREATE TABLE billing.remittance (
  Id BIGINT AUTO_INCREMENT PRIMARY KEY,
  X12 TINYINT(1) NOT NULL,
  UID VARCHAR(255),
  Date DATE NOT NULL,
  Paid DECIMAL(12,2) NOT NULL,
  PaidCount INT NOT NULL,
  Charged DECIMAL(12,2) NOT NULL,
  ChargedCount INT NOT NULL
);
DROP TABLE IF EXISTS billing.remittance_detail;
CREATE TABLE billing.remittance_detail (
  RemittanceId INT NOT NULL,
  Status INT NOT NULL,
  ControlNumber VARCHAR(50),
  Medicaid VARCHAR(20),
  TrackNumber VARCHAR(50),
  Provider VARCHAR(20),
  Charged DECIMAL(12,2),
  Paid DECIMAL(12,2),
  MOA VARCHAR(100),
  ProcedureCode VARCHAR(10),
  Modifier VARCHAR(10),
  Units DECIMAL(10,2),
  OriginalProcedureCode VARCHAR(10),
  OriginalModifier VARCHAR(10),
  Originalunits DECIMAL(10,2),
  ServiceDate DATE,
  LineControl VARCHAR(50),
  CAS VARCHAR(200),
  Remarks VARCHAR(200),
  Adjusted VARCHAR(30),
  KEY remittance_detail_remittance (RemittanceId)
);
DROP TABLE IF EXISTS kdcbilling.task;
CREATE TABLE kdcbilling.task (
  Type INT NOT NULL,
  Sort INT NOT NULL,
  Provider VARCHAR(20),
  Medicaid VARCHAR(20),
  ServiceDate DATE,
  ServiceLineId INT,
  Text MEDIUMTEXT,
  CreateTime DATETIME
);

-- == service lines ==
-- Original services of the provider databases (DB names the database: PSS, HDM, ...).
DROP TABLE IF EXISTS kdcbilling.service_item;
CREATE TABLE kdcbilling.service_item (
  Id INT AUTO_INCREMENT PRIMARY KEY,
  DB VARCHAR(20) NOT NULL,
  Medicaid VARCHAR(20) NOT NULL,
  Provider VARCHAR(20),
  FullName VARCHAR(120),
  ServiceDate DATE NOT NULL,
  ServiceType VARCHAR(30),
  CPT VARCHAR(10),
  Units INT NOT NULL,
  Place VARCHAR(10),
  ProgramType INT NOT NULL,
  ICD VARCHAR(200),
  IsActive TINYINT(1) NOT NULL,
  KEY service_item_date (ServiceDate)
);
-- The service-line cache: one row per service item (ItemId), plus what billing adds (own Rate
-- and Mod, Label, the RA summary Paid/TellusStatus/LastEOBText/ClaimsInfo) and update times.
DROP TABLE IF EXISTS kdcbilling.service_line;
CREATE TABLE kdcbilling.service_line (
  Id INT AUTO_INCREMENT PRIMARY KEY,
  ItemId INT NOT NULL,
  DB VARCHAR(20) NOT NULL,
  Medicaid VARCHAR(20) NOT NULL,
  Provider VARCHAR(20),
  FullName VARCHAR(120),
  ServiceDate DATE NOT NULL,
  ServiceType VARCHAR(30),
  CPT VARCHAR(10),
  Units INT NOT NULL,
  Place VARCHAR(10),
  ProgramType INT NOT NULL,
  ICD VARCHAR(200),
  IsActive TINYINT(1) NOT NULL,
  Rate FLOAT,
  `Mod` VARCHAR(10),
  Label VARCHAR(50),
  Paid DECIMAL(12,2) NOT NULL DEFAULT 0,
  TellusStatus VARCHAR(20),
  LastEOBText VARCHAR(200),
  ClaimsInfo VARCHAR(200),
  ServiceUpdate DATETIME,
  RAUpdate DATETIME,
  UNIQUE KEY service_line_item (ItemId),
  KEY service_line_date (ServiceDate),
  KEY service_line_key (Provider, Medicaid, ServiceDate)
);
DROP TABLE IF EXISTS kdcbilling.import_log;
CREATE TABLE kdcbilling.import_log (
  FromDate DATE NOT NULL,
  ToDate DATE NOT NULL,
  Time DATETIME NOT NULL
);
-- Rate per unit of a code and program, from StartDate on.
DROP TABLE IF EXISTS kdcbilling.pay_rate;
CREATE TABLE kdcbilling.pay_rate (
  CPT VARCHAR(10) NOT NULL,
  ProgramType INT NOT NULL,
  Modifier VARCHAR(10),
  AmountPerUnit DECIMAL(10,2) NOT NULL,
  StartDate DATE NOT NULL,
  PRIMARY KEY (CPT, ProgramType, StartDate)
);
-- Billing providers of the provider databases.
DROP TABLE IF EXISTS kdcbilling.service_provider;
CREATE TABLE kdcbilling.service_provider (
  Id VARCHAR(20) NOT NULL,
  DB VARCHAR(20) NOT NULL,
  Name VARCHAR(120),
  PRIMARY KEY (DB, Id)
);
-- Prior authorizations (the *Info columns: portal tables, rows by line, cells by tab), their
-- procedure lines and provider details, joined on the PA number.
DROP TABLE IF EXISTS kdcbilling.pa_provider;
CREATE TABLE kdcbilling.pa_provider (
  Id INT AUTO_INCREMENT PRIMARY KEY,
  PANumber VARCHAR(30) NOT NULL,
  Medicaid VARCHAR(20) NOT NULL,
  StartDate DATE NOT NULL,
  EndDate DATE NOT NULL,
  RenderingProviderId VARCHAR(20),
  Ref VARCHAR(20),
  ProviderName VARCHAR(120),
  LastName VARCHAR(60),
  FirstName VARCHAR(60),
  ProceduresInfo TEXT,
  ProvidersInfo TEXT,
  CPTInfo TEXT,
  DiagnosisInfo TEXT,
  KEY pa_provider_medicaid (Medicaid)
);
DROP TABLE IF EXISTS kdcbilling.pa_line;
CREATE TABLE kdcbilling.pa_line (
  Id INT AUTO_INCREMENT PRIMARY KEY,
  PA VARCHAR(30) NOT NULL,
  CPT VARCHAR(10),
  Modifier VARCHAR(10),
  StartDate DATE NOT NULL,
  EndDate DATE NOT NULL,
  Units INT NOT NULL,
  KEY pa_line_pa (PA)
);
DROP TABLE IF EXISTS kdcbilling.pa_detail;
CREATE TABLE kdcbilling.pa_detail (
  PA VARCHAR(30) NOT NULL,
  Provider VARCHAR(20),
  CPT VARCHAR(10),
  StartDate DATE NOT NULL,
  EndDate DATE NOT NULL,
  KEY pa_detail_pa (PA)
);
DROP TABLE IF EXISTS kdcbilling.icd10_approve_status;
CREATE TABLE kdcbilling.icd10_approve_status (
  Medicaid VARCHAR(20) NOT NULL,
  ICD VARCHAR(10) NOT NULL,
  Approved TINYINT(1) NOT NULL,
  PRIMARY KEY (Medicaid, ICD)
);
DROP TABLE IF EXISTS kdcbilling.member_lockin_provider;
CREATE TABLE kdcbilling.member_lockin_provider (
  MemberId VARCHAR(20) NOT NULL,
  StartDate DATE NOT NULL,
  REF VARCHAR(20) NOT NULL,
  PRIMARY KEY (MemberId, StartDate)
);
DROP TABLE IF EXISTS kdcbilling.billing_provider;
CREATE TABLE kdcbilling.billing_provider (
  REF VARCHAR(20) PRIMARY KEY,
  NPI VARCHAR(10)
);
-- A member's weekly plan: Day is 0 (Sunday) to 6.
DROP TABLE IF EXISTS kdcbilling.service_plan;
CREATE TABLE kdcbilling.service_plan (
  Medicaid VARCHAR(20) NOT NULL,
  Day INT NOT NULL,
  Code VARCHAR(10) NOT NULL,
  Units INT NOT NULL,
  KEY service_plan_medicaid (Medicaid)
);

-- == claims, credentials, tasks ==
-- MMIS portal logins, one per provider; the same table in the local and the cloud database.
DROP TABLE IF EXISTS kdcbilling.mmis_credential;
CREATE TABLE kdcbilling.mmis_credential (Login VARCHAR(50), Password VARCHAR(100), SecretCode VARCHAR(100), ProviderId VARCHAR(20));
-- Claim packages: the generated Id is the package number (TCN) of an 837P file.
DROP TABLE IF EXISTS kdcbilling.claim_package;
CREATE TABLE kdcbilling.claim_package (Id INT UNSIGNED AUTO_INCREMENT PRIMARY KEY, Type VARCHAR(10) NOT NULL, Created DATETIME NOT NULL);
-- The cloud database (setting "CloudDatabase"), reached through the cloud SQL gateway.
CREATE DATABASE IF NOT EXISTS billing_cloud;
DROP TABLE IF EXISTS billing_cloud.mmis_credential;
CREATE TABLE billing_cloud.mmis_credential (Login VARCHAR(50), Password VARCHAR(100), SecretCode VARCHAR(100), ProviderId VARCHAR(20));
-- Robot tasks: Data is the header and records as CSV; State NEW, STARTED, then DONE with Result
-- (the robot's output text) and Finished set by the robot farm.
DROP TABLE IF EXISTS billing_cloud.billing__tasks;
CREATE TABLE billing_cloud.billing__tasks (Id INT AUTO_INCREMENT PRIMARY KEY, Type VARCHAR(20) NOT NULL, Provider VARCHAR(20), Data MEDIUMTEXT,
  State VARCHAR(10) NOT NULL, Created DATETIME NOT NULL, Started DATETIME NULL, Finished DATETIME NULL, Result MEDIUMTEXT);
