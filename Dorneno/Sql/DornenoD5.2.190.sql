-- Schema 5.2.190: a file item keeps the hash of its file in ITEMPROFILE_KEY2 (OGaltaNiaBlob.OldHash), as hexadecimal
-- text of FILEHASHALGORITHM: 64 characters for the default SHA256, up to 128 for SHA512.
-- Statements end with ';' at the end of a line.
ALTER TABLE ITEM MODIFY COLUMN ITEMPROFILE_KEY2 VARCHAR(128);
