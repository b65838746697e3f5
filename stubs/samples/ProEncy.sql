-- Professional encyclopedia without workspaces.
INSERT INTO SAProperties VALUES ('Professional', '1'), ('SchemaVersion', '10'), ('OptimizedXTReaderEnabled', '1');
INSERT INTO SAItems VALUES
(100, 1, 1, 10, 'Order Handling'), (101, 1, 1, 11, 'System Context'), (102, 1, 1, 11, 'Supply Context'),
(200, 1, 2, 20, 'Receive Order'), (201, 1, 2, 21, 'Orders'), (202, 1, 2, 20, 'Ship'),
(300, 1, 3, 30, 'Receive Order'), (301, 1, 3, 31, 'Order Record');
INSERT INTO SAItemProperties VALUES
(100, 'Description', 'Handles customer orders'), (102, 'Description', 'Suppliers and stock'),
(200, 'Description', 'Takes an order in'), (201, 'Description', 'Open orders'),
(300, 'Description', 'Takes an order in'), (300, 'Cost', '12'),
(301, 'Description', 'One order'), (301, 'Length', '40');
INSERT INTO SARelations VALUES
(200, 100, 1, 'contained in'), (201, 100, 1, 'contained in'), (202, 100, 1, 'contained in'),
(200, 300, 2, 'defined by'), (201, 301, 2, 'defined by'),
(100, 300, 101, 'Described By'), (202, 101, 102, 'Explodes To'), (100, 201, 103, 'Highlights');
