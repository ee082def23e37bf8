-- Stand-in for the host service's configuration database: SQLite DDL with the tables and columns
-- that the DNP3 configuration loader reads and writes, and the rows it looks up.

CREATE TABLE Node (ID TEXT PRIMARY KEY NOT NULL, Name TEXT NOT NULL);
CREATE TABLE Historian (ID INTEGER PRIMARY KEY AUTOINCREMENT, Acronym TEXT NOT NULL);
CREATE TABLE Protocol (ID INTEGER PRIMARY KEY AUTOINCREMENT, Acronym TEXT NOT NULL);
CREATE TABLE SignalType (ID INTEGER PRIMARY KEY AUTOINCREMENT, Acronym TEXT NOT NULL);

CREATE TABLE Device (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    NodeID TEXT NOT NULL REFERENCES Node(ID),
    UniqueID TEXT NOT NULL,
    Acronym TEXT NOT NULL UNIQUE,
    Name TEXT NULL,
    HistorianID INTEGER NULL REFERENCES Historian(ID),
    ProtocolID INTEGER NULL REFERENCES Protocol(ID),
    ConnectionString TEXT NULL,
    IsConcentrator INTEGER NOT NULL DEFAULT 0,
    AccessID INTEGER NOT NULL DEFAULT 0,
    Enabled INTEGER NOT NULL DEFAULT 0,
    CreatedOn TEXT NOT NULL,
    CreatedBy TEXT NOT NULL,
    UpdatedOn TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL);

CREATE TABLE Measurement (
    PointID INTEGER PRIMARY KEY AUTOINCREMENT,
    SignalID TEXT NOT NULL,
    HistorianID INTEGER NULL REFERENCES Historian(ID),
    DeviceID INTEGER NULL REFERENCES Device(ID),
    PointTag TEXT NOT NULL,
    AlternateTag TEXT NULL,
    SignalTypeID INTEGER NOT NULL REFERENCES SignalType(ID),
    SignalReference TEXT NOT NULL UNIQUE,
    Multiplier REAL NOT NULL DEFAULT 1.0,
    Adder REAL NOT NULL DEFAULT 0.0,
    Description TEXT NULL,
    Internal INTEGER NOT NULL DEFAULT 1,
    Subscribed INTEGER NOT NULL DEFAULT 0,
    Enabled INTEGER NOT NULL DEFAULT 0,
    CreatedOn TEXT NOT NULL,
    CreatedBy TEXT NOT NULL,
    UpdatedOn TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL);

CREATE TABLE CustomActionAdapter (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    NodeID TEXT NOT NULL REFERENCES Node(ID),
    AdapterName TEXT NOT NULL UNIQUE,
    AssemblyName TEXT NOT NULL,
    TypeName TEXT NOT NULL,
    ConnectionString TEXT NULL,
    LoadOrder INTEGER NOT NULL DEFAULT 0,
    Enabled INTEGER NOT NULL DEFAULT 0,
    CreatedOn TEXT NOT NULL,
    CreatedBy TEXT NOT NULL,
    UpdatedOn TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL);

CREATE TABLE CustomFilterAdapter (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    NodeID TEXT NOT NULL REFERENCES Node(ID),
    AdapterName TEXT NOT NULL UNIQUE,
    AssemblyName TEXT NOT NULL,
    TypeName TEXT NOT NULL,
    ConnectionString TEXT NULL,
    LoadOrder INTEGER NOT NULL DEFAULT 0,
    Enabled INTEGER NOT NULL DEFAULT 0,
    CreatedOn TEXT NOT NULL,
    CreatedBy TEXT NOT NULL,
    UpdatedOn TEXT NOT NULL,
    UpdatedBy TEXT NOT NULL);

CREATE TABLE Runtime (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    SourceID INTEGER NOT NULL,
    SourceTable TEXT NOT NULL);

INSERT INTO Node (ID, Name) VALUES ('8f2c47d1-6b0e-4a3f-9c15-2d7e8b90a4c6', 'Default');
INSERT INTO Historian (Acronym) VALUES ('STAT');
INSERT INTO Historian (Acronym) VALUES ('PPA');
INSERT INTO Protocol (Acronym) VALUES ('DNP3');
INSERT INTO SignalType (Acronym) VALUES ('ALOG');
INSERT INTO SignalType (Acronym) VALUES ('DIGI');
INSERT INTO SignalType (Acronym) VALUES ('CALC');
