-- A database that is not listed as an encyclopedia.
INSERT INTO SAProperties VALUES ('Professional', '1'), ('SchemaVersion', '10'), ('OptimizedXTReaderEnabled', '0');
