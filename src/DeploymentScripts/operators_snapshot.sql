CREATE TABLE dbo.operators_snapshot
(
    name sysname NOT NULL PRIMARY KEY,
    enabled tinyint NOT NULL,
    email_address nvarchar(100) NULL,
    pager_address nvarchar(100) NULL,
    weekday_pager_start_time int NULL,
    weekday_pager_end_time int NULL,
    saturday_pager_start_time int NULL,
    saturday_pager_end_time int NULL,
    sunday_pager_start_time int NULL,
    sunday_pager_end_time int NULL,
    pager_days tinyint NULL,
    netsend_address nvarchar(100) NULL,
    category_id int NULL
);
