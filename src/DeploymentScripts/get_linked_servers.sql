CREATE PROCEDURE dbo.get_linked_servers
-- Linked servers that are new or changed since the snapshot.
AS
SET NOCOUNT ON;

SELECT s.name
FROM sys.servers AS s
WHERE s.is_linked = 1
  AND NOT EXISTS (SELECT * FROM dbo.linked_servers_snapshot AS l WHERE l.name = s.name AND l.modify_date = s.modify_date);
