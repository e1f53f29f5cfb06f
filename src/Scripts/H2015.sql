use sos20xx
GO
UPDATE application_settings SET db_version = '11.1.4.0            '
GO
