CREATE PROCEDURE dbo.insert_configurations_snapshot
-- Replaces the snapshot with the server configurations.
AS
SET NOCOUNT ON;

DELETE FROM dbo.configurations_snapshot;

INSERT INTO dbo.configurations_snapshot (configuration_id, value_in_use)
SELECT c.configuration_id, c.value_in_use
FROM sys.configurations AS c;
