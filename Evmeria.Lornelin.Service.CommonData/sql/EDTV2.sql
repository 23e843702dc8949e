-- EDTV2: the schema the Evmeria Lornelin services read and write (CommonAccess, BaseAccess.Log).
-- Run it in the EDTV2 database, e.g.  sqlcmd -S <server> -d EDTV2 -i EDTV2.sql
-- Then SampleData.sql for a minimal working configuration.

CREATE TABLE dbo.LoaderType (
    LoaderTypeID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Name nvarchar(255) NOT NULL,
    RunDuration int NOT NULL -- milliseconds between runs of this type's loaders
);

CREATE TABLE dbo.Loader (
    LoadID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    LoaderTypeID int NOT NULL REFERENCES dbo.LoaderType (LoaderTypeID),
    Name nvarchar(255) NOT NULL,
    LoaderAssembly nvarchar(255) NOT NULL,  -- assembly name, without .dll
    LoaderEntryClass nvarchar(255) NOT NULL -- class name inside that assembly
);

CREATE TABLE dbo.Source (
    SourceID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    LoadID int NOT NULL REFERENCES dbo.Loader (LoadID),
    Name nvarchar(255) NOT NULL
);

-- Column order matters: CommonAccess inserts with INSERT INTO SourceConfiguration VALUES (@Key, @Value, @SourceID).
CREATE TABLE dbo.SourceConfiguration (
    Name nvarchar(255) NOT NULL,
    Value nvarchar(max) NULL,
    SourceID int NOT NULL REFERENCES dbo.Source (SourceID)
);

CREATE TABLE dbo.Log (
    LogID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    LogTime datetime NOT NULL DEFAULT GETDATE(),
    Controller nvarchar(255) NULL,
    TransactionGuid nvarchar(255) NULL,
    Location nvarchar(max) NULL,
    Message nvarchar(max) NULL,
    MessageType nvarchar(50) NULL
);
GO

CREATE PROCEDURE dbo.Evmeria_LoaderTypeSelection
AS
    SELECT LoaderTypeID, Name, RunDuration
    FROM dbo.LoaderType
    ORDER BY LoaderTypeID;
GO

CREATE PROCEDURE dbo.Evmeria_LoaderSelection
    @LoaderTypeID int
AS
    SELECT LoadID, Name, LoaderAssembly, LoaderEntryClass
    FROM dbo.Loader
    WHERE LoaderTypeID = @LoaderTypeID
    ORDER BY LoadID;
GO

CREATE PROCEDURE dbo.Evmeria_SourceSelection
    @LoadID int
AS
    SELECT SourceID, Name
    FROM dbo.Source
    WHERE LoadID = @LoadID
    ORDER BY SourceID;
GO

CREATE PROCEDURE dbo.Evmeria_SourceConfigurationSelection
    @SourceID int
AS
    SELECT Name, Value
    FROM dbo.SourceConfiguration
    WHERE SourceID = @SourceID;
GO

-- No SET NOCOUNT ON: the row count is what the caller's ExecuteNonQuery returns.
CREATE PROCEDURE dbo.Evmeria_UpdateSourceConfiguration
    @Key nvarchar(255),
    @Val nvarchar(max),
    @SourceID int
AS
    UPDATE dbo.SourceConfiguration
    SET Value = @Val
    WHERE Name = @Key AND SourceID = @SourceID;
GO

CREATE PROCEDURE dbo.Evmeria_LogInsert
    @Location nvarchar(max),
    @Message nvarchar(max),
    @MessageType nvarchar(50)
AS
    INSERT INTO dbo.Log (LogTime, Location, Message, MessageType)
    VALUES (GETDATE(), @Location, @Message, @MessageType);
GO

CREATE PROCEDURE dbo.Evmeria_LogInsertExtendedV1_1
    @Controller nvarchar(255),
    @TransactionGuid nvarchar(255),
    @Location nvarchar(max),
    @Message nvarchar(max),
    @MessageType nvarchar(50)
AS
    INSERT INTO dbo.Log (LogTime, Controller, TransactionGuid, Location, Message, MessageType)
    VALUES (GETDATE(), @Controller, @TransactionGuid, @Location, @Message, @MessageType);
GO
