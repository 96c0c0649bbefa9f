-- Schema 5.2.060: the table values (OGaltaNiaTable).
-- Statements end with ';' at the end of a line; indexes are declared inside CREATE TABLE.

-- MAX_ONE_TABLE_VALUE: the field holds one table value, so ';' doesn't separate values.
ALTER TABLE PROFILEFIELD ADD COLUMN IF NOT EXISTS MAX_ONE_TABLE_VALUE CHAR(1);

-- The organizational units that cases are handled by (the ORGANIZATIONALUNIT table values).
CREATE TABLE IF NOT EXISTS ORGANIZATIONALUNIT (
	OU_CODE VARCHAR(64) NOT NULL PRIMARY KEY,
	OU_NAME VARCHAR(255)
);

-- The item profiles by name: the action profiles table (ACTPROFILES) and the #PROFILE entries of ITEM_APPLIES_TO.
CREATE TABLE IF NOT EXISTS ITEMPROFILE (
	ITEMPROFILE_KEY VARCHAR(64) NOT NULL PRIMARY KEY,
	ITEMTYPE_KEY VARCHAR(32),
	PROFILE_NAME VARCHAR(255),
	KEY ITEMPROFILE_ITEMTYPEKEY (ITEMTYPE_KEY)
);
