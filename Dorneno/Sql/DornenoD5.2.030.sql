-- The rights of users on items (DornenoRights).
-- Statements end with ';' at the end of a line; indexes are declared inside CREATE TABLE.

-- One row gives rights on ITEM_KEY to the user USER_KEY (the user name), to the users of the
-- profile USERPROFILE_KEY, or, with neither set, to all users. ITEMRIGHT_KEY: '0' view, then
-- C change, A add, D delete/archive ('0CAD' all rights); '0N' no rights.
CREATE TABLE IF NOT EXISTS ITEMPROFILE_USER (
	ITEMPROFILE_USER_KEY CHAR(32) NOT NULL PRIMARY KEY,
	ITEM_KEY CHAR(32) NOT NULL,
	USER_KEY VARCHAR(64),
	USERPROFILE_KEY CHAR(32),
	ITEMRIGHT_KEY VARCHAR(8),
	KEY ITEMPROFILE_USER_IDX1 (ITEM_KEY, USER_KEY)
);
