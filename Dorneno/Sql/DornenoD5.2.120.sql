-- Schema 5.2.120: the files of items (OGaltaNiaBlob) and their scan pages (SCAN).
-- Statements end with ';' at the end of a line; indexes are declared inside CREATE TABLE.

-- NUM4: the height of a marking on a scan page (NUM1..NUM3: top, left, width).
ALTER TABLE ITEM ADD COLUMN IF NOT EXISTS NUM4 DECIMAL(18,4);

-- The locks of files (who edits a file, since when; WEBDAVLOCK_SCOPE holds the version to come).
CREATE TABLE IF NOT EXISTS WEBDAVLOCK (
	WEBDAVLOCK_KEY CHAR(32) NOT NULL PRIMARY KEY,
	ITEM_KEY CHAR(32) NOT NULL,
	USER_NAME VARCHAR(64),
	WEBDAVLOCK_DATE VARCHAR(32),
	WEBDAVLOCK_SCOPE VARCHAR(255),
	KEY WEBDAVLOCK_NK1 (ITEM_KEY)
);

-- The bytes of files stored and removed per day and action.
CREATE TABLE IF NOT EXISTS DAILY_USAGE (
	USAGE_DAY CHAR(8) NOT NULL,
	USAGE_ACTION VARCHAR(32) NOT NULL,
	BYTES BIGINT NOT NULL DEFAULT 0,
	ACTIONS INT NOT NULL DEFAULT 0,
	PRIMARY KEY (USAGE_DAY, USAGE_ACTION)
);

-- The macro that names the files of items of a profile (OGaltaNia.CalculateFileNameMacro).
ALTER TABLE ITEMPROFILE ADD COLUMN IF NOT EXISTS FILENAME_MACRO VARCHAR(255);
