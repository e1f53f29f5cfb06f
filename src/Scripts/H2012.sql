use sos20xx
GO
UPDATE application_settings SET db_version = '8.1.14.0            '
GO
