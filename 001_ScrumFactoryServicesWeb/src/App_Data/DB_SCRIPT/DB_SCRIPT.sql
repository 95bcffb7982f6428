CREATE DATABASE [ScrumFactory]
GO
IF NOT EXISTS (SELECT name FROM sys.server_principals WHERE name = 'sf_db_user')
    CREATE LOGIN [sf_db_user] WITH PASSWORD = 'sf', CHECK_POLICY = OFF
GO
USE [ScrumFactory]
GO
CREATE USER [sf_db_user] FOR LOGIN [sf_db_user]
GO
