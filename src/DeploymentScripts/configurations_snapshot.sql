CREATE TABLE dbo.configurations_snapshot
(
    configuration_id int NOT NULL PRIMARY KEY,
    value_in_use sql_variant NULL
);
