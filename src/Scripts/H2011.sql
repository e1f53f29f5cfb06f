use sos20xx
GO
UPDATE application_settings SET db_version = '7.1.0.19            '
GO
