CREATE PROCEDURE dbo.insert_jobs_snapshot
-- Replaces the snapshot with the Agent jobs.
AS
SET NOCOUNT ON;

DELETE FROM dbo.jobs_snapshot;

INSERT INTO dbo.jobs_snapshot (name, date_modified)
SELECT j.name, j.date_modified
FROM msdb.dbo.sysjobs AS j;
