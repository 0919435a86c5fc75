CREATE PROCEDURE dbo.get_jobs_to_delete
-- Agent jobs of the snapshot that are gone.
AS
SET NOCOUNT ON;

SELECT s.name
FROM dbo.jobs_snapshot AS s
WHERE NOT EXISTS (SELECT * FROM msdb.dbo.sysjobs AS j WHERE j.name = s.name);
