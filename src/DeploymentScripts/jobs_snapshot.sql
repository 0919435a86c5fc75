CREATE TABLE dbo.jobs_snapshot
(
    name sysname NOT NULL PRIMARY KEY,
    date_modified datetime NOT NULL
);
