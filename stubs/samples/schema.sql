-- Tables of a sample encyclopedia. SAProperties, MetaData, roleaccess and files are the ones the
-- service reads by SQL; Workspaces, SAItems, SAItemProperties and SARelations are the SQL Server
-- and report engine stand-ins' own (workspace tree function, items, their properties, relations).
CREATE TABLE SAProperties (Name TEXT, Value TEXT);
CREATE TABLE MetaData (Class INTEGER, Type INTEGER, Name TEXT, MetaItem TEXT);
CREATE TABLE roleaccess (userid TEXT, class INTEGER, type INTEGER);
CREATE TABLE files (name TEXT, data BLOB, WID INTEGER);
CREATE TABLE Workspaces (ID INTEGER, ParentID INTEGER, Name TEXT, Baseline INTEGER, Description TEXT);
CREATE TABLE SAItems (Identity INTEGER, WID INTEGER, Class INTEGER, Type INTEGER, Name TEXT);
CREATE TABLE SAItemProperties (Identity INTEGER, Label TEXT, Value TEXT);
CREATE TABLE SARelations (FromIdentity INTEGER, ToIdentity INTEGER, RelationNumber INTEGER, RelationName TEXT);

INSERT INTO MetaData VALUES
(1, 10, 'Process Flow', '<MetaItem TypeName="Process Flow" TypeNumber="10"><MetaItems><MetaItem TypeName="Process" TypeNumber="20"/><MetaItem TypeName="Store" TypeNumber="21"/></MetaItems><MetaProperties><MetaProperty Label="Description" EditTypeNum="2"/><MetaProperty Label="DGX File Name" EditTypeNum="2"/></MetaProperties></MetaItem>'),
(1, 11, 'Context', '<MetaItem TypeName="Context" TypeNumber="11"><MetaItems><MetaItem TypeName="Process" TypeNumber="20"/></MetaItems><MetaProperties><MetaProperty Label="Description" EditTypeNum="2"/></MetaProperties></MetaItem>'),
(2, 20, 'Process', '<MetaItem TypeName="Process" TypeNumber="20" DefinedByTypeName="Process"><MetaProperties><MetaProperty Label="Description" EditTypeNum="2"/></MetaProperties></MetaItem>'),
(2, 21, 'Store', '<MetaItem TypeName="Store" TypeNumber="21" DefinedByTypeName="Data Element"><MetaProperties><MetaProperty Label="Description" EditTypeNum="2"/></MetaProperties></MetaItem>'),
(3, 30, 'Process', '<MetaItem TypeName="Process" TypeNumber="30"><MetaProperties><MetaProperty Label="Description" EditTypeNum="2"/><MetaProperty Label="Cost" EditTypeNum="3"/><MetaProperty Label="Start Time" EditTypeNum="7"/><MetaProperty Label="Inputs" EditTypeNum="8" OfMajorTypeName="Definition" OfMinorTypeName="Data Element" Key="TRUE"/><MetaProperty Label="Owner" EditTypeNum="10" OfMajorTypeName="Definition" OfMinorTypeName="Data Element" Key="FALSE"/><MetaProperty Label="Uses" EditTypeNum="14" OfMajorTypeName="Definition" Key="TRUE"><RefTypes TypeName="Data Element"/></MetaProperty><MetaProperty Label="Parent" EditTypeNum="15" OfMajorTypeName="Definition" Key="FALSE"><RefTypes TypeName="Process"/></MetaProperty><MetaProperty Label="Total" EditTypeNum="16"/></MetaProperties></MetaItem>'),
(3, 31, 'Data Element', '<MetaItem TypeName="Data Element" TypeNumber="31"><MetaProperties><MetaProperty Label="Description" EditTypeNum="2"/><MetaProperty Label="Length" EditTypeNum="3"/></MetaProperties></MetaItem>');
