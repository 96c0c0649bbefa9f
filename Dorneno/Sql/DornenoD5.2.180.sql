-- Schema 5.2.180: the status of a case (TITLE: a value of a status table), which the case's Commit reads and deleting
-- a table clears in the workflows that name it (as DEPARTMENT).
-- Statements end with ';' at the end of a line.
ALTER TABLE ITEM ADD COLUMN IF NOT EXISTS TITLE VARCHAR(255);
