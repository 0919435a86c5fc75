CREATE PROCEDURE dbo.get_jobs (@all_objects bit = 1)
-- Agent jobs: all of them, or with @all_objects = 0 those that are new or changed since the snapshot.
AS
SET NOCOUNT ON;

SELECT j.name
FROM msdb.dbo.sysjobs AS j
WHERE @all_objects = 1
   OR NOT EXISTS (SELECT * FROM dbo.jobs_snapshot AS s WHERE s.name = j.name AND s.date_modified = j.date_modified);
