CREATE PROCEDURE dbo.get_permissions (@all_objects bit = 1)
-- GRANT and DENY statements of the server permissions of logins: all of them, or with @all_objects = 0
-- those that are not in the snapshot.
AS
SET NOCOUNT ON;

SELECT
    CASE WHEN p.state = 'D' THEN N'DENY ' ELSE N'GRANT ' END + p.permission_name + N' TO ' + QUOTENAME(g.name)
    + CASE WHEN p.state = 'W' THEN N' WITH GRANT OPTION' ELSE N'' END + N';' AS SQLStmt
FROM sys.server_permissions AS p
INNER JOIN sys.server_principals AS g ON g.principal_id = p.grantee_principal_id
WHERE p.class = 100
  AND g.type IN ('S', 'U', 'G')
  AND (@all_objects = 1
       OR NOT EXISTS (SELECT * FROM dbo.permissions_snapshot AS s
                      WHERE s.grantee = g.name
                        AND s.permission_name = p.permission_name COLLATE DATABASE_DEFAULT
                        AND s.state = p.state COLLATE DATABASE_DEFAULT));
