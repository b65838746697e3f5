-- Enterprise encyclopedia with workspaces; the user alice may see some types, bob none.
INSERT INTO SAProperties VALUES ('Professional', '0'), ('SchemaVersion', '12'), ('OptimizedXTReaderEnabled', '1'), ('WorkspacesSchema', '1');
INSERT INTO Workspaces VALUES (1, 0, 'Root', 0, 'Main workspace'), (2, 1, 'Development', 0, 'Work in progress');
INSERT INTO roleaccess VALUES ('alice', 1, 10), ('alice', 2, 20), ('alice', 3, 30);
INSERT INTO SAItems VALUES
(400, 1, 1, 10, 'Root Flow'), (500, 2, 1, 10, 'Payments'), (600, 2, 2, 20, 'Pay'), (700, 2, 3, 30, 'Pay'), (701, 1, 3, 30, 'Audit');
INSERT INTO SAItemProperties VALUES
(500, 'Description', 'Payment handling'), (500, 'DGX File Name', 'PAYMENTS.DGX'), (700, 'Description', 'Pays a bill');
INSERT INTO SARelations VALUES (600, 500, 1, 'contained in'), (600, 700, 2, 'defined by');
INSERT INTO files VALUES ('PAYMENTS.WMF', X'D7CDC69A0000000000000010000C000000000000000000000100090000031000000000000000', 2);
