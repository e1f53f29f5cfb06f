use sos20xx
GO
UPDATE application_settings SET db_version = '9.1.10.0            '
GO
