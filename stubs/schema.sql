-- Stand-in for the King database (Sybase SQL Anywhere 17): the KingSystem tables and columns that
-- the jobs read, in their plainest form, with the rows a run by hand uses.
CREATE DATABASE IF NOT EXISTS KingSystem;
USE KingSystem;

CREATE TABLE IF NOT EXISTS tabArtikel (
    ArtGid INT PRIMARY KEY,
    ArtNummer VARCHAR(50),
    ArtOmschrijving VARCHAR(255),
    ArtAfbeeldingKlein VARCHAR(255) NOT NULL DEFAULT '',
    ArtAfbeeldingGroot VARCHAR(255) NOT NULL DEFAULT '',
    ArtIsGeblokkeerd INT NOT NULL DEFAULT 0,
    ArtWebArtikel INT NOT NULL DEFAULT 0,
    ArtLastModified DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE OR REPLACE VIEW tabArtikel_WEBONLY AS SELECT * FROM tabArtikel;

CREATE TABLE IF NOT EXISTS tabVerkoopEenheid (
    VkeGid INT PRIMARY KEY,
    VkeArtGid INT NOT NULL,
    VkeOmschrijving VARCHAR(255),
    VkeLastModified DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS tabArtikelTeksten (
    ArtTekstGid INT PRIMARY KEY,
    ArtTekstArtGid INT NOT NULL,
    ArtTekstTekst TEXT,
    ArtTekstLastModified DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS tabOrderKop (
    OrkGid INT PRIMARY KEY,
    OrkNummer INT NOT NULL,
    OrkReferentie VARCHAR(255),
    OrkLastModified DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS tabOrderRegel (
    OrrGid INT PRIMARY KEY,
    OrrOrkGid INT NOT NULL,
    OrrArtGid INT,
    OrrAantal DECIMAL(12, 2),
    OrrLastModified DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS tabVrART000000 (
    VrART000000RecordId INT PRIMARY KEY,
    VrAfbeelding VARCHAR(255),
    VrBestand VARCHAR(255),
    VrART000000LastModified DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);

INSERT IGNORE INTO tabArtikel (ArtGid, ArtNummer, ArtOmschrijving, ArtAfbeeldingKlein, ArtAfbeeldingGroot, ArtIsGeblokkeerd, ArtWebArtikel) VALUES
    (1, 'A-001', 'Kraan', 'kraan.jpg', 'kraan.jpg', 0, 1),
    (2, 'A-002', 'Buis', '', '', 0, 0),
    (3, 'A-003', 'Bocht', 'bocht.jpg', '', 1, 1);
INSERT IGNORE INTO tabVerkoopEenheid (VkeGid, VkeArtGid, VkeOmschrijving) VALUES (1, 1, 'Stuk'), (2, 2, 'Meter');
INSERT IGNORE INTO tabArtikelTeksten (ArtTekstGid, ArtTekstArtGid, ArtTekstTekst) VALUES (1, 1, 'Mengkraan'), (2, 2, 'Koperen buis');
INSERT IGNORE INTO tabOrderKop (OrkGid, OrkNummer, OrkReferentie) VALUES (1, 1, 'Webshop 1001');
INSERT IGNORE INTO tabOrderRegel (OrrGid, OrrOrkGid, OrrArtGid, OrrAantal) VALUES (1, 1, 1, 2), (2, 1, 2, 5);
INSERT IGNORE INTO tabVrART000000 (VrART000000RecordId, VrAfbeelding, VrBestand) VALUES (1, 'images/kraan-vr.jpg', 'images/kraan.pdf');

CREATE USER IF NOT EXISTS 'dba'@'127.0.0.1' IDENTIFIED BY 'sql';
GRANT ALL PRIVILEGES ON KingSystem.* TO 'dba'@'127.0.0.1';
