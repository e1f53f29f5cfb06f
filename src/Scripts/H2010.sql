use sos20xx
GO
UPDATE application_settings SET db_version = '6.1.0.17            '
GO
