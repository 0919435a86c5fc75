CREATE PROCEDURE dbo.get_operators
-- Agent operators that are not in the snapshot (CREATE), or whose settings differ from it (ALTER).
AS
SET NOCOUNT ON;

SELECT o.name, CASE WHEN s.name IS NULL THEN 'CREATE' ELSE 'ALTER' END AS action
FROM msdb.dbo.sysoperators AS o
LEFT JOIN dbo.operators_snapshot AS s ON s.name = o.name
WHERE NOT EXISTS (
    SELECT o.enabled, o.email_address, o.pager_address, o.weekday_pager_start_time, o.weekday_pager_end_time,
           o.saturday_pager_start_time, o.saturday_pager_end_time, o.sunday_pager_start_time, o.sunday_pager_end_time,
           o.pager_days, o.netsend_address, o.category_id
    INTERSECT
    SELECT s.enabled, s.email_address, s.pager_address, s.weekday_pager_start_time, s.weekday_pager_end_time,
           s.saturday_pager_start_time, s.saturday_pager_end_time, s.sunday_pager_start_time, s.sunday_pager_end_time,
           s.pager_days, s.netsend_address, s.category_id);
