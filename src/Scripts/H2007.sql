use sos20xx
GO
UPDATE application_settings SET db_version = '3.1.0.14            '
GO
