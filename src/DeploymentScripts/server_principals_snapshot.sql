CREATE TABLE dbo.server_principals_snapshot
(
    name sysname NOT NULL PRIMARY KEY,
    modify_date datetime NOT NULL
);
