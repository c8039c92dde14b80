-- Stand-in for the tables of other systems in the systemSettings database: openXDA's Setting,
-- and SystemCenter's customers and their meter-data accounts, with a few sample rows.

CREATE TABLE Setting
(
    ID INTEGER PRIMARY KEY,
    Name VARCHAR(200) NOT NULL,
    Scope VARCHAR(200) NOT NULL,
    Value TEXT NULL
);

INSERT INTO Setting (Name, Scope, Value) VALUES ('Url', 'SEBrowser', 'http://127.0.0.1:8989/SEBrowser/');
INSERT INTO Setting (Name, Scope, Value) VALUES ('Url', 'OpenSEE', 'http://127.0.0.1:8989/OpenSEE/');

CREATE TABLE Customer
(
    ID INTEGER PRIMARY KEY,
    Name VARCHAR(200) NOT NULL
);

INSERT INTO Customer (ID, Name) VALUES (1, 'Riverside Steel');
INSERT INTO Customer (ID, Name) VALUES (2, 'Northgate Paper Mill');

CREATE TABLE LSCVSAccount
(
    ID INTEGER PRIMARY KEY,
    CustomerID INT NOT NULL,
    AccountID VARCHAR(200) NOT NULL,
    ChannelID VARCHAR(200) NOT NULL
);

INSERT INTO LSCVSAccount (CustomerID, AccountID, ChannelID) VALUES (1, 'A-100', '1');
INSERT INTO LSCVSAccount (CustomerID, AccountID, ChannelID) VALUES (1, 'A-200', '1');
