CREATE PROCEDURE dbo.script_login (@login_name sysname)
-- The CREATE LOGIN statement that recreates the login on another server: a SQL login with its SID,
-- password hash and policy settings, a Windows login or group FROM WINDOWS.
AS
SET NOCOUNT ON;

SELECT
    N'CREATE LOGIN ' + QUOTENAME(p.name)
    + CASE WHEN p.type = 'S' THEN
          N' WITH PASSWORD = ' + CONVERT(nvarchar(max), CAST(LOGINPROPERTY(p.name, 'PasswordHash') AS varbinary(256)), 1) + N' HASHED'
          + N', SID = ' + CONVERT(nvarchar(max), p.sid, 1)
          + N', DEFAULT_DATABASE = ' + QUOTENAME(ISNULL(p.default_database_name, N'master'))
          + N', CHECK_POLICY = ' + CASE WHEN l.is_policy_checked = 1 THEN N'ON' ELSE N'OFF' END
          + N', CHECK_EXPIRATION = ' + CASE WHEN l.is_expiration_checked = 1 THEN N'ON' ELSE N'OFF' END
      ELSE
          N' FROM WINDOWS WITH DEFAULT_DATABASE = ' + QUOTENAME(ISNULL(p.default_database_name, N'master'))
      END + N';' AS command
FROM sys.server_principals AS p
LEFT JOIN sys.sql_logins AS l ON l.principal_id = p.principal_id
WHERE p.name = @login_name;
