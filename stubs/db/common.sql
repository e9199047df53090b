-- Stand-in common database for the ERP SDK stand-in: the companies it knows. Loaded by create-db.sh.
CREATE TABLE Companies (DatabaseName TEXT PRIMARY KEY, CompanyName TEXT);
INSERT INTO Companies VALUES ('EvoDemo', 'Demo Trading & Co');
