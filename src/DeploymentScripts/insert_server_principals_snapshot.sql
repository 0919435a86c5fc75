CREATE PROCEDURE dbo.insert_server_principals_snapshot
-- Replaces the snapshot with the logins that get_logins compares.
AS
SET NOCOUNT ON;

DELETE FROM dbo.server_principals_snapshot;

INSERT INTO dbo.server_principals_snapshot (name, modify_date)
SELECT p.name, p.modify_date
FROM sys.server_principals AS p
WHERE p.type IN ('S', 'U', 'G')
  AND p.name <> N'sa'
  AND p.name NOT LIKE N'##%'
  AND p.name NOT LIKE N'NT SERVICE\%'
  AND p.name NOT LIKE N'NT AUTHORITY\%';
