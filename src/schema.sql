CREATE TABLE mitarb (Nr INT PRIMARY KEY, GoogleCalEmail VARCHAR(255), GoogleCalReToken VARCHAR(512), GoogleCalVersion INT NOT NULL DEFAULT 0);
CREATE TABLE einstellungen (Name VARCHAR(64) PRIMARY KEY, Wert VARCHAR(512));
INSERT INTO einstellungen VALUES ('GoogleClientID', ''), ('GoogleClientSecret', ''), ('GoogleTokenUrl', 'https://oauth2.googleapis.com/token');
CREATE TABLE termine (Nr INT AUTO_INCREMENT PRIMARY KEY, MitNr INT NOT NULL, Betreff VARCHAR(255),
  Beginn DATETIME NOT NULL, Ende DATETIME NOT NULL, GoogleID VARCHAR(1024), Geloescht TINYINT NOT NULL DEFAULT 0,
  Serie VARCHAR(10), Intervall INT, Wochentage INT, Instanz INT, Anzahl INT, SerienEnde DATETIME);
