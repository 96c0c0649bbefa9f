-- Schema 5.2.130: the item classes (folder, disposal list, admin container).
-- Statements end with ';' at the end of a line; indexes are declared inside CREATE TABLE.

-- The admin container a row of another table stands in, and that table.
ALTER TABLE ADMINCONTREL
	ADD COLUMN IF NOT EXISTS CONTAINER_KEY CHAR(32),
	ADD COLUMN IF NOT EXISTS REL_TABLE VARCHAR(32);

-- The item field that a property of a case type version is kept in.
CREATE TABLE IF NOT EXISTS ZTC_FIELDMAPPING (
	CASETYPE_VERSION_ID VARCHAR(64) NOT NULL,
	PROPERTY_ID VARCHAR(64) NOT NULL,
	PROPERTY_VERSION_ID VARCHAR(64),
	FIELD_KEY VARCHAR(64) NOT NULL,
	PRIMARY KEY (CASETYPE_VERSION_ID, PROPERTY_ID)
);

-- Fields of a book that are made of two other fields (FORMULA1, separator, FORMULA2).
CREATE TABLE IF NOT EXISTS BOOK_FIELD_FORMULA (
	BOOK_KEY CHAR(32) NOT NULL,
	FIELD_KEY VARCHAR(64) NOT NULL,
	FORMULA1 VARCHAR(255),
	FORMULA2 VARCHAR(255),
	SEPARATOR_VALUE VARCHAR(16),
	PRIMARY KEY (BOOK_KEY, FIELD_KEY)
);
