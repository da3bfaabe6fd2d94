-- Schema of the empty SpiroConnect SQLite database (EmptySqliteSpiroConnectDatabase.scd), at schema
-- version 14, the highest version in SqLiteDatabaseVersionManager.VersionUpdateScripts.
-- The template every new database is copied from (SqLiteDatabaseManager.CreateDatabase) and the SQL CE
-- converter's target (DatabaseConverter) are made from this script:
--   sqlite3 EmptySqliteSpiroConnectDatabase.scd < EmptySqliteSpiroConnectDatabase.sql
-- The columns are those the four SqLite repositories read and write, in the order the upgrade scripts add
-- them. Declared types decide what System.Data.SQLite hands back: INT gives Int32 (EthnicOrigin is unboxed),
-- BIT gives Boolean (ForceGoodQuality, Excluded are cast to bool), NUMERIC/DECIMAL give Decimal, and
-- INTEGER PRIMARY KEY AUTOINCREMENT keys are read back through last_insert_rowid().
CREATE TABLE DatabaseSchemaVersion (DatabaseSchemaId INTEGER PRIMARY KEY AUTOINCREMENT, SchemaVersion INT NOT NULL, Description NVARCHAR(100));
CREATE TABLE Patient (
  Id INTEGER PRIMARY KEY AUTOINCREMENT, FirstName NVARCHAR(100), LastName NVARCHAR(100), Gender INT, DateOfBirth DATETIME,
  Height NUMERIC(18,4), EthnicOrigin INT, Factor NUMERIC(18,4), Archive BIT DEFAULT 0,
  PatientNumber NVARCHAR(25) NULL, Weight NUMERIC(18,4) NULL, DateCreated DATETIME NULL, Smoker INT DEFAULT 0,
  BMI DECIMAL(18,4) DEFAULT 0, BSA DECIMAL(18,4) DEFAULT 0, PackYears INT DEFAULT 0);
CREATE TABLE Examination (
  ExaminationId INTEGER PRIMARY KEY AUTOINCREMENT, PatientId INT, DateTime DATETIME, Notes NTEXT, Archive BIT DEFAULT 0,
  Exam_FirstName NVARCHAR(100), Exam_LastName NVARCHAR(100), Exam_Gender INT, Exam_DateOfBirth DATETIME, Exam_Height DECIMAL(18,4),
  Exam_EthnicOrigin INT, Exam_Factor DECIMAL(18,4), Exam_PatientNumber NVARCHAR(25), Exam_Weight DECIMAL(18,4), Exam_Smoker INT DEFAULT 0,
  Exam_BMI DECIMAL(18,4) DEFAULT 0, Exam_BSA DECIMAL(18,4) DEFAULT 0,
  ArtiQQCBaseReport BLOB NULL, ArtiQQCPostReport BLOB NULL, ArtiQPFTReport BLOB NULL, Exam_PackYears INT DEFAULT 0);
CREATE TABLE ForcedTest (
  ForcedTestId INTEGER PRIMARY KEY AUTOINCREMENT, ExaminationId INT, DateTime DATETIME, Stage INT, Archive BIT DEFAULT 0, LoopData BLOB,
  Fev1 NUMERIC(12,5), Fvc NUMERIC(12,5), Fev075 NUMERIC(12,5), Fev3 NUMERIC(12,5), Fev6 NUMERIC(12,5), Pef NUMERIC(12,5),
  Fef25 NUMERIC(12,5), Fef50 NUMERIC(12,5), Fef75 NUMERIC(12,5), Fef2575 NUMERIC(12,5), Fiv1 NUMERIC(12,5), Fivc NUMERIC(12,5),
  Pif NUMERIC(12,5), Fif25 NUMERIC(12,5), Fif50 NUMERIC(12,5), Fif75 NUMERIC(12,5), Met2575 NUMERIC(12,5), Fet NUMERIC(12,5),
  Ev NUMERIC(12,5), PeakTime NUMERIC(12,5), Last500v NUMERIC(12,5), Fev075Fvc NUMERIC(12,5), Fev1Fvc NUMERIC(12,5), Fev3Fvc NUMERIC(12,5),
  Fev075Fev6 NUMERIC(12,5), Fev1Fev6 NUMERIC(12,5), Fef50Fvc NUMERIC(12,5), Fef2575Fvc NUMERIC(12,5), Fir NUMERIC(12,5), R50 NUMERIC(12,5), Mvv NUMERIC(12,5),
  UserBest BIT DEFAULT 0, Cough BIT DEFAULT 0, PatientId INT NULL, NoAlgorithmFVC NUMERIC(12,5) NULL, PulseData BLOB NULL,
  TimeToPEF NUMERIC(12,5) NULL, PrevMIF NUMERIC(12,5) NULL, PlateauDetected BIT DEFAULT 0, LoopStartTime NUMERIC(12,5) NULL,
  HesitationTime NUMERIC(12,5) NULL, FirmwareVersion NVARCHAR(10), UnitSN NVARCHAR(16), ForceGoodQuality BIT DEFAULT 0, Excluded BIT DEFAULT 0,
  DongleMAC NVARCHAR(16));
CREATE TABLE RelaxedTest (
  RelaxedTestId INTEGER PRIMARY KEY AUTOINCREMENT, ExaminationId INT, DateTime DATETIME, Stage INT, Archive BIT DEFAULT 0, LoopData BLOB,
  Vc NUMERIC(12,5), Evc NUMERIC(12,5), Ivc NUMERIC(12,5), Ic NUMERIC(12,5), Irv NUMERIC(12,5), Erv NUMERIC(12,5), Tv NUMERIC(12,5),
  Ti NUMERIC(12,5), Te NUMERIC(12,5), Ti_TTot NUMERIC(12,5), Tv_Ti NUMERIC(12,5), Fr NUMERIC(12,5),
  UserBest BIT DEFAULT 0, Cough BIT DEFAULT 0, PatientId INT NULL, TidalUnstable BIT DEFAULT 0, PlateauDetected BIT DEFAULT 0,
  FirmwareVersion NVARCHAR(10), UnitSN NVARCHAR(16), ForceGoodQuality BIT DEFAULT 0, Excluded BIT DEFAULT 0, DongleMAC NVARCHAR(16));
INSERT INTO DatabaseSchemaVersion(SchemaVersion, Description) VALUES (14, 'Empty database at schema version 14');
