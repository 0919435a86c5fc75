CREATE PROCEDURE dbo.insert_permissions_snapshot
-- Replaces the snapshot with the server permissions of logins.
AS
SET NOCOUNT ON;

DELETE FROM dbo.permissions_snapshot;

INSERT INTO dbo.permissions_snapshot (grantee, permission_name, state)
SELECT g.name, p.permission_name, p.state
FROM sys.server_permissions AS p
INNER JOIN sys.server_principals AS g ON g.principal_id = p.grantee_principal_id
WHERE p.class = 100
  AND g.type IN ('S', 'U', 'G');
