CREATE PROCEDURE dbo.insert_operators_snapshot
-- Replaces the snapshot with the Agent operators.
AS
SET NOCOUNT ON;

DELETE FROM dbo.operators_snapshot;

INSERT INTO dbo.operators_snapshot (name, enabled, email_address, pager_address, weekday_pager_start_time, weekday_pager_end_time,
    saturday_pager_start_time, saturday_pager_end_time, sunday_pager_start_time, sunday_pager_end_time, pager_days, netsend_address, category_id)
SELECT o.name, o.enabled, o.email_address, o.pager_address, o.weekday_pager_start_time, o.weekday_pager_end_time,
    o.saturday_pager_start_time, o.saturday_pager_end_time, o.sunday_pager_start_time, o.sunday_pager_end_time, o.pager_days, o.netsend_address, o.category_id
FROM msdb.dbo.sysoperators AS o;
