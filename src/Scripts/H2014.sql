use sos20xx
GO
UPDATE application_settings SET db_version = '10.1.5.0            '
GO
