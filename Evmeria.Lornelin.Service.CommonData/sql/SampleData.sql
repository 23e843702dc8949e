-- Minimal sample data for EDTV2 (load EDTV2.sql first): one SystemMonitor loader type and loader,
-- run every 60 seconds, with two sources, North and South, configured alike.

INSERT INTO dbo.LoaderType (Name, RunDuration)
VALUES (N'SystemMonitor', 60000);

INSERT INTO dbo.Loader (LoaderTypeID, Name, LoaderAssembly, LoaderEntryClass)
SELECT LoaderTypeID, N'SystemMonitor', N'Evmeria.Lornelin.IM1.SystemMonitor.Control', N'Controller'
FROM dbo.LoaderType WHERE Name = N'SystemMonitor';

INSERT INTO dbo.Source (LoadID, Name)
SELECT LoadID, N'North' FROM dbo.Loader WHERE Name = N'SystemMonitor';

INSERT INTO dbo.Source (LoadID, Name)
SELECT LoadID, N'South' FROM dbo.Loader WHERE Name = N'SystemMonitor';

INSERT INTO dbo.SourceConfiguration (Name, Value, SourceID)
SELECT N'Drive', N'/', SourceID FROM dbo.Source WHERE Name IN (N'North', N'South');

INSERT INTO dbo.SourceConfiguration (Name, Value, SourceID)
SELECT N'AcceptableFreeSpacePercentage', N'10', SourceID FROM dbo.Source WHERE Name IN (N'North', N'South');

INSERT INTO dbo.SourceConfiguration (Name, Value, SourceID)
SELECT N'RunInHour', N'-1', SourceID FROM dbo.Source WHERE Name IN (N'North', N'South');

INSERT INTO dbo.SourceConfiguration (Name, Value, SourceID)
SELECT N'Directory', N'/tmp/evmeria', SourceID FROM dbo.Source WHERE Name IN (N'North', N'South');

INSERT INTO dbo.SourceConfiguration (Name, Value, SourceID)
SELECT N'URLToIPPage', N'http://127.0.0.1:8733/', SourceID FROM dbo.Source WHERE Name IN (N'North', N'South');

INSERT INTO dbo.SourceConfiguration (Name, Value, SourceID)
SELECT N'SFTPTestIPAddress', N'127.0.0.1', SourceID FROM dbo.Source WHERE Name IN (N'North', N'South');

INSERT INTO dbo.SourceConfiguration (Name, Value, SourceID)
SELECT N'SFTPTestPort', N'2222', SourceID FROM dbo.Source WHERE Name IN (N'North', N'South');
GO
