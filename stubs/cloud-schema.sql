-- Stand-in for the maker's cloud database: the tables and routines that DradeNia's cloud calls
-- reach through the gateway stand-in (stubs/CloudGateway). Result codes are those the callers
-- switch on. Loaded by stubs/start-cloud.sh; safe to load twice.
CREATE DATABASE IF NOT EXISTS cloud;
CREATE USER IF NOT EXISTS 'cloud'@'localhost' IDENTIFIED BY 'cloud';
GRANT ALL ON cloud.* TO 'cloud'@'localhost';
USE cloud;

CREATE TABLE IF NOT EXISTS sites (
	id INT AUTO_INCREMENT PRIMARY KEY,
	email VARCHAR(256) NOT NULL UNIQUE,
	practice_name VARCHAR(256) NOT NULL,
	contact_name VARCHAR(256),
	phone VARCHAR(256),
	registered DATETIME NOT NULL,
	registered_offset SMALLINT NOT NULL,
	-- A site is verified with the licence that the service emails to it; no licence is made here.
	verified TINYINT NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS devices (
	device_hash VARBINARY(64) PRIMARY KEY,
	site_id INT NOT NULL
);
CREATE TABLE IF NOT EXISTS settings (
	device_hash VARBINARY(64) NOT NULL,
	user_hash VARBINARY(64),
	user VARBINARY(288),
	setting VARCHAR(15) NOT NULL,
	value VARBINARY(288),
	setting_hash VARBINARY(64),
	changed DATETIME NOT NULL,
	changed_offset SMALLINT
);
CREATE TABLE IF NOT EXISTS clicks (
	device_hash VARBINARY(64) NOT NULL,
	user_hash VARBINARY(64) NOT NULL,
	user VARBINARY(288),
	clicked DATETIME NOT NULL,
	clicked_offset SMALLINT,
	UNIQUE KEY (device_hash, user_hash, clicked)
);
-- The public half of the cloud's RSA key; start-cloud.sh makes the key and fills this.
CREATE TABLE IF NOT EXISTS central_key (
	exponent VARBINARY(8) NOT NULL,
	modulus VARBINARY(1024) NOT NULL
);

DELIMITER //

-- 1 added (the device joins the new site), -1 the email has a site, -2 the device belongs to
-- another site, 0 failure.
CREATE OR REPLACE PROCEDURE AddBPSite(IN pDeviceHash VARBINARY(64), IN pEmail VARCHAR(256),
	IN pPracticeName VARCHAR(256), IN pContactName VARCHAR(256), IN pPhone VARCHAR(256),
	IN pRegistrationDate DATETIME, IN pRegistrationDateOffset SMALLINT, OUT pSuccess TINYINT)
proc: BEGIN
	IF pDeviceHash IS NULL OR pEmail IS NULL OR pPracticeName IS NULL OR pRegistrationDate IS NULL THEN
		SET pSuccess = 0; LEAVE proc;
	END IF;
	IF EXISTS (SELECT 1 FROM sites WHERE email = pEmail) THEN
		SET pSuccess = -1; LEAVE proc;
	END IF;
	IF EXISTS (SELECT 1 FROM devices WHERE device_hash = pDeviceHash) THEN
		SET pSuccess = -2; LEAVE proc;
	END IF;
	INSERT INTO sites (email, practice_name, contact_name, phone, registered, registered_offset)
		VALUES (pEmail, pPracticeName, pContactName, pPhone, pRegistrationDate, COALESCE(pRegistrationDateOffset, 0));
	INSERT INTO devices (device_hash, site_id) VALUES (pDeviceHash, LAST_INSERT_ID());
	SET pSuccess = 1;
END //

-- 0 not registered, 1 registered with a site not yet verified, 2 registered and verified.
CREATE OR REPLACE FUNCTION IsBPDeviceRegistered(pDeviceHash VARBINARY(64)) RETURNS TINYINT
	READS SQL DATA
BEGIN
	RETURN COALESCE((SELECT IF(s.verified, 2, 1) FROM devices d JOIN sites s ON s.id = d.site_id
		WHERE d.device_hash = pDeviceHash), 0);
END //

-- Stand-in for the licence server: it always refuses. -1 is "site not found".
CREATE OR REPLACE PROCEDURE RegisterBPDevice(IN pDeviceHash VARBINARY(64), IN pSiteLicenceHash VARBINARY(64), OUT pSuccess TINYINT)
BEGIN
	SET pSuccess = -1;
END //

-- Stand-in for the licence server: no site licence is ever accepted, so there is no password.
CREATE OR REPLACE FUNCTION GetDradeNiaPassword(pEmailHash VARBINARY(64), pSiteLicenceHash VARBINARY(64)) RETURNS VARBINARY(64)
	NO SQL
BEGIN
	RETURN NULL;
END //

-- 1 stored, -1 device not registered, 0 bad parameters.
CREATE OR REPLACE PROCEDURE StoreBPSetting(IN pDeviceHash VARBINARY(64), IN pUserHash VARBINARY(64),
	IN pUser VARBINARY(288), IN pSetting VARCHAR(15), IN pValue VARBINARY(288), IN pHash VARBINARY(64),
	IN pDateTime DATETIME, IN pDateTimeOffset SMALLINT, OUT pSuccess TINYINT)
proc: BEGIN
	IF pDeviceHash IS NULL OR pSetting IS NULL OR pDateTime IS NULL THEN
		SET pSuccess = 0; LEAVE proc;
	END IF;
	IF NOT EXISTS (SELECT 1 FROM devices WHERE device_hash = pDeviceHash) THEN
		SET pSuccess = -1; LEAVE proc;
	END IF;
	DELETE FROM settings WHERE device_hash = pDeviceHash AND setting = pSetting AND user_hash <=> pUserHash;
	INSERT INTO settings VALUES (pDeviceHash, pUserHash, pUser, pSetting, pValue, pHash, pDateTime, pDateTimeOffset);
	SET pSuccess = 1;
END //

CREATE OR REPLACE PROCEDURE UpdateBPSetting(IN pDeviceHash VARBINARY(64), IN pUserHash VARBINARY(64),
	IN pUser VARBINARY(288), IN pSetting VARCHAR(15), IN pValue VARBINARY(288), IN pDateTime DATETIME,
	IN pDateTimeOffset SMALLINT, OUT pSuccess TINYINT)
BEGIN
	CALL StoreBPSetting(pDeviceHash, pUserHash, pUser, pSetting, pValue, NULL, pDateTime, pDateTimeOffset, pSuccess);
END //

CREATE OR REPLACE PROCEDURE UpdateEncryptedBPSetting(IN pDeviceHash VARBINARY(64), IN pUserHash VARBINARY(64),
	IN pUser VARBINARY(288), IN pSetting VARCHAR(15), IN pValue VARBINARY(288), IN pHash VARBINARY(64),
	IN pDateTime DATETIME, IN pDateTimeOffset SMALLINT, OUT pSuccess TINYINT)
BEGIN
	CALL StoreBPSetting(pDeviceHash, pUserHash, pUser, pSetting, pValue, pHash, pDateTime, pDateTimeOffset, pSuccess);
END //

-- 1 stored, -1 device not registered, -2 a repeated click, 0 bad parameters.
CREATE OR REPLACE PROCEDURE AddDradeNiaClick(IN pDeviceHash VARBINARY(64), IN pUserHash VARBINARY(64),
	IN pUser VARBINARY(288), IN pDateTime DATETIME, IN pDateTimeOffset SMALLINT, OUT pSuccess TINYINT)
proc: BEGIN
	IF pDeviceHash IS NULL OR pUserHash IS NULL OR pDateTime IS NULL THEN
		SET pSuccess = 0; LEAVE proc;
	END IF;
	IF NOT EXISTS (SELECT 1 FROM devices WHERE device_hash = pDeviceHash) THEN
		SET pSuccess = -1; LEAVE proc;
	END IF;
	IF EXISTS (SELECT 1 FROM clicks WHERE device_hash = pDeviceHash AND user_hash = pUserHash AND clicked = pDateTime) THEN
		SET pSuccess = -2; LEAVE proc;
	END IF;
	INSERT INTO clicks VALUES (pDeviceHash, pUserHash, pUser, pDateTime, pDateTimeOffset);
	SET pSuccess = 1;
END //

CREATE OR REPLACE PROCEDURE GetPublicCentral()
BEGIN
	SELECT exponent AS Exponent, modulus AS Modulus FROM central_key LIMIT 1;
END //

DELIMITER ;
