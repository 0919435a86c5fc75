CREATE PROCEDURE dbo.get_logins
-- Logins that are new or changed since the snapshot (CREATE), and logins of the snapshot that are gone (DROP).
-- The server's own logins are left out.
AS
SET NOCOUNT ON;

SELECT p.name, 'CREATE' AS action
FROM sys.server_principals AS p
LEFT JOIN dbo.server_principals_snapshot AS s ON s.name = p.name
WHERE p.type IN ('S', 'U', 'G')
  AND p.name <> N'sa'
  AND p.name NOT LIKE N'##%'
  AND p.name NOT LIKE N'NT SERVICE\%'
  AND p.name NOT LIKE N'NT AUTHORITY\%'
  AND (s.name IS NULL OR s.modify_date <> p.modify_date)
UNION ALL
SELECT s.name, 'DROP' AS action
FROM dbo.server_principals_snapshot AS s
WHERE NOT EXISTS (SELECT * FROM sys.server_principals AS p WHERE p.name = s.name);
