-- Schema of the sysReplication database that ClsReplicateBase reads and writes.
CREATE TABLE dbo.tbMain1
(
    repMasterID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FromServer nvarchar(128) NOT NULL,
    FromDatabase nvarchar(128) NOT NULL,
    FromTable nvarchar(400) NOT NULL,          -- regular expression matched against "schema.table"
    ToServer nvarchar(128) NOT NULL,
    ToDatabase nvarchar(128) NOT NULL,
    Frequency varchar(50) NOT NULL,            -- e.g. "hour 2", "day 1.5"
    dtNextExecution datetimeoffset NOT NULL DEFAULT SYSDATETIMEOFFSET(),
    dtLastExecution datetimeoffset NULL
);
GO

CREATE TABLE dbo.tbMain2
(
    repMasterID bigint NOT NULL,
    ServerName nvarchar(128) NULL,
    DatabaseName nvarchar(128) NULL,
    SchemaName nvarchar(128) NULL,
    TableName nvarchar(128) NULL,
    RowsCopied bigint NULL,
    [Sql] nvarchar(max) NULL,
    Replicated datetimeoffset NULL,
    Elapsed varchar(20) NULL
);
GO

CREATE PROCEDURE dbo.GetReplicationJobs
AS
    SELECT * FROM dbo.tbMain1 WHERE dtNextExecution <= SYSDATETIMEOFFSET();
GO
