-- Schema 5.2.200: the line of the check-out alert of an item (OGaltaNia.GetCheckOutAlert): %1 the file, %2 the full name
-- of the user who has it checked out.
-- Statements end with ';' at the end of a line.
INSERT IGNORE INTO DORNENO_STRING (STRING_KEY, LANGUAGE_CODE, STRING_TYPE, DESCRIPTION, FIXED) VALUES ('FILE_CHECKOUT_LIST', 'EN', 'TEXT', '%1 is checked out by %2', '1');
