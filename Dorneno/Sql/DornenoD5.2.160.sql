-- Schema 5.2.160: the fields of a case folder that its retention date rests on.
-- Statements end with ';' at the end of a line; indexes are declared inside CREATE TABLE.

-- The opening date (DATE5), the result (DFUNCTION) and the retention date (RECEIVED_DATE) of a case.
ALTER TABLE ITEM
	ADD COLUMN IF NOT EXISTS DATE5 DATETIME,
	ADD COLUMN IF NOT EXISTS DFUNCTION VARCHAR(255),
	ADD COLUMN IF NOT EXISTS RECEIVED_DATE DATETIME;
