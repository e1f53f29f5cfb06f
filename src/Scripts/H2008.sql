use sos20xx
GO
UPDATE application_settings SET db_version = '4.1.0.36            '
GO
