-- E-mail: the mail sender keeps a sent mail as a document, its receivers in EMAIL2 (to) and EMAIL3 (cc).
-- Statements end with ';' at the end of a line; indexes are declared inside CREATE TABLE.
ALTER TABLE ITEM ADD COLUMN IF NOT EXISTS EMAIL2 VARCHAR(255);
ALTER TABLE ITEM ADD COLUMN IF NOT EXISTS EMAIL3 VARCHAR(255);

-- The reply to a sender who is not registered (OutgoingMessage.SendDenyMessage).
INSERT IGNORE INTO DORNENO_STRING (STRING_KEY, LANGUAGE_CODE, STRING_TYPE, DESCRIPTION, FIXED) VALUES ('EMAIL_NOTREGISTERED', 'EN', 'TEXT', 'Your e-mail was not accepted: your address is not registered.', '1');
INSERT IGNORE INTO DORNENO_STRING (STRING_KEY, LANGUAGE_CODE, STRING_TYPE, DESCRIPTION, FIXED) VALUES ('EMAIL_NOTREGISTERED_NORIGHTS', 'EN', 'TEXT', 'You have no rights to send e-mail to this address.', '1');
INSERT IGNORE INTO DORNENO_STRING (STRING_KEY, LANGUAGE_CODE, STRING_TYPE, DESCRIPTION, FIXED) VALUES ('EMAIL_NOTREGISTERED_CONTACT', 'EN', 'TEXT', 'Please contact the administrator of this address.', '1');
INSERT IGNORE INTO DORNENO_STRING (STRING_KEY, LANGUAGE_CODE, STRING_TYPE, DESCRIPTION, FIXED) VALUES ('EMAIL_NOTREGISTERED', 'NL', 'TEXT', 'Uw e-mail is niet aangenomen: uw adres is niet geregistreerd.', '1');
INSERT IGNORE INTO DORNENO_STRING (STRING_KEY, LANGUAGE_CODE, STRING_TYPE, DESCRIPTION, FIXED) VALUES ('EMAIL_NOTREGISTERED_NORIGHTS', 'NL', 'TEXT', 'U hebt geen rechten om e-mail naar dit adres te sturen.', '1');
INSERT IGNORE INTO DORNENO_STRING (STRING_KEY, LANGUAGE_CODE, STRING_TYPE, DESCRIPTION, FIXED) VALUES ('EMAIL_NOTREGISTERED_CONTACT', 'NL', 'TEXT', 'Neem contact op met de beheerder van dit adres.', '1');
