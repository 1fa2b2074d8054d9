-- Part of the Microsoft.Data.SqlClient stand-in: one Subiekt GT company database, as a schema of the
-- PostgreSQL database "master" (after master.sql), with the tables and columns the program and the
-- Sfera stand-in read and write. Schema only, no data. Bit columns are int, quantities numeric.
-- psql -d master -v db=DEMO -v owner=sa -f company.sql      (idempotent; run as a superuser)
CREATE SCHEMA IF NOT EXISTS :"db" AUTHORIZATION :"owner";
SET search_path = :"db", public;
SET ROLE :"owner";

-- SQL Server's sys.extended_properties of the database: the InsERT marker inspdm = true.
CREATE TABLE IF NOT EXISTS extended_properties (class int NOT NULL, name varchar(128) NOT NULL, value varchar(7500));
INSERT INTO extended_properties SELECT 0, 'inspdm', 'true'
WHERE NOT EXISTS (SELECT 1 FROM extended_properties WHERE class = 0 AND name = 'inspdm');

CREATE TABLE IF NOT EXISTS sl_Magazyn (
  mag_Id int PRIMARY KEY, mag_Symbol varchar(20) COLLATE public.ci NOT NULL,
  mag_Nazwa varchar(50), mag_Status int NOT NULL DEFAULT 1);

-- tw_JednMiary is the base unit; the purchase/sales units and their "other unit" flags are Sfera's
-- ZakupJm, ZakupJmInna, SprzedazJm, SprzedazJmInna.
CREATE TABLE IF NOT EXISTS tw__Towar (
  tw_Id int PRIMARY KEY, tw_Symbol varchar(20) COLLATE public.ci NOT NULL, tw_Nazwa varchar(50),
  tw_JednMiary varchar(10), tw_StanMin numeric(19,4), tw_Zablokowany int NOT NULL DEFAULT 0,
  tw_Usuniety int NOT NULL DEFAULT 0, tw_Rodzaj int NOT NULL DEFAULT 1,
  tw_JednMiaryZak varchar(10), tw_JednMiaryZakInna int NOT NULL DEFAULT 0,
  tw_JednMiarySprz varchar(10), tw_JednMiarySprzInna int NOT NULL DEFAULT 0);

CREATE TABLE IF NOT EXISTS tw_Stan (
  st_TowId int NOT NULL, st_MagId int NOT NULL, st_Stan numeric(19,4) NOT NULL DEFAULT 0,
  st_StanRez numeric(19,4) NOT NULL DEFAULT 0, PRIMARY KEY (st_TowId, st_MagId));

CREATE OR REPLACE VIEW vwTowar AS
SELECT st_TowId AS tw_Id, st_MagId, st_Stan AS Stan, st_StanRez AS Rezerwacja, st_Stan - st_StanRez AS Dostepne
FROM tw_Stan;

-- Extra units of a product: code and how many base units it holds.
CREATE TABLE IF NOT EXISTS tw_JednMiary (
  jm_IdTowar int NOT NULL, jm_IdJednMiary varchar(10) NOT NULL, jm_Przelicznik numeric(19,4) NOT NULL,
  PRIMARY KEY (jm_IdTowar, jm_IdJednMiary));

-- dok_Typ 1 FZ, 15 ZD, 16 ZK, sales 2, 21, 4, 6 (0, 3, 8); dok_Status 2 = cancelled.
CREATE TABLE IF NOT EXISTS dok__Dokument (
  dok_Id serial PRIMARY KEY, dok_Typ int NOT NULL, dok_Status int NOT NULL DEFAULT 0,
  dok_DataWyst timestamp NOT NULL, dok_MagId int, dok_PlatnikId int, dok_OdbiorcaId int,
  dok_NrPelny varchar(30), dok_Uwagi varchar(500));

-- ob_Znak +1 sale, -1 correction; ob_IloscMag in base units, ob_Ilosc in ob_Jm.
CREATE TABLE IF NOT EXISTS dok_Pozycja (
  ob_Id serial PRIMARY KEY, ob_DokHanId int NOT NULL, ob_TowId int, ob_Znak int NOT NULL DEFAULT 1,
  ob_IloscMag numeric(19,4) NOT NULL DEFAULT 0, ob_Ilosc numeric(19,4) NOT NULL DEFAULT 0,
  ob_Jm varchar(10), ob_Opis varchar(500));

CREATE TABLE IF NOT EXISTS kh__Kontrahent (kh_Id int PRIMARY KEY, kh_Symbol varchar(20) COLLATE public.ci);

-- adr_TypAdresu 1 main address, 8 licence address.
CREATE TABLE IF NOT EXISTS adr__Ewid (
  adr_IdObiektu int NOT NULL, adr_TypAdresu int NOT NULL, adr_Nazwa varchar(100), adr_NIP varchar(20));

CREATE TABLE IF NOT EXISTS pd_Podmiot (pd_LicNIP varchar(20));

-- Subiekt operators (the Sfera login's Operator / OperatorHaslo).
CREATE TABLE IF NOT EXISTS pa_Uzytkownik (
  uz_Id int PRIMARY KEY, uz_Identyfikator varchar(20) COLLATE public.ci NOT NULL, uz_Haslo varchar(100));

RESET ROLE;
