-- Schema 5.2.060: the table values (OGaltaNiaTable).
-- Statements end with ';' at the end of a line; indexes are declared inside CREATE TABLE.

-- MAX_ONE_TABLE_VALUE: the field holds one table value, so ';' doesn't separate values.
ALTER TABLE PROFILEFIELD ADD COLUMN IF NOT EXISTS MAX_ONE_TABLE_VALUE CHAR(1);
