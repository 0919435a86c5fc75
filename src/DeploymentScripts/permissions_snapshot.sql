CREATE TABLE dbo.permissions_snapshot
(
    grantee sysname NOT NULL,
    permission_name nvarchar(128) NOT NULL,
    state char(1) NOT NULL
);
