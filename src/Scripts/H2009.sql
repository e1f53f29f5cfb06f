use sos20xx
GO
UPDATE application_settings SET db_version = '5.1.0.20            '
GO
