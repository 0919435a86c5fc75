CREATE PROCEDURE dbo.get_configurations
-- Server configurations whose value in use differs from the snapshot.
AS
SET NOCOUNT ON;

SELECT c.name, c.value_in_use
FROM sys.configurations AS c
WHERE NOT EXISTS (SELECT * FROM dbo.configurations_snapshot AS s WHERE s.configuration_id = c.configuration_id AND s.value_in_use = c.value_in_use);
