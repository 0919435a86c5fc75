CREATE PROCEDURE dbo.insert_linked_servers_snapshot
-- Replaces the snapshot with the linked servers.
AS
SET NOCOUNT ON;

DELETE FROM dbo.linked_servers_snapshot;

INSERT INTO dbo.linked_servers_snapshot (name, modify_date)
SELECT s.name, s.modify_date
FROM sys.servers AS s
WHERE s.is_linked = 1;
