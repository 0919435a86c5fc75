CREATE TABLE dbo.linked_servers_snapshot
(
    name sysname NOT NULL PRIMARY KEY,
    modify_date datetime NOT NULL
);
