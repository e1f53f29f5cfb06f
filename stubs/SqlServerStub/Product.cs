// A stand-in for what the product's setup leaves on a machine, for this project's tests and start;
// it is not the product. It installs a product database on a running SQL Server stand-in with its
// install folder and Uninstall entry, and writes loose database files to migrate from.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SqlServerStub
{
    public static class Product
    {
        [DllImport("libc")]
        private static extern int symlink(string target, string link);

        //creates installDir with its Data folder, the database in it on the instance, and the Uninstall entry
        public static void Install(string instance, string saPassword, string database, string displayName, string installDir, string dbVersion)
        {
            // The tool joins InstallLocation and its file names without a separator.
            installDir = installDir.EndsWith("/") ? installDir : installDir + "/";
            Directory.CreateDirectory(installDir + "Data");
            // On Windows Data and data are one folder; the tool uses both names.
            if (!Directory.Exists(installDir + "data"))
            {
                symlink("Data", installDir + "data");
            }
            string data = installDir + "Data/" + database + ".mdf";
            Write(data, dbVersion, false);
            using (var conn = new SqlConnection("server=localhost\\" + instance + ";uid=sa;pwd=" + saPassword))
            {
                conn.Open();
                var cmd = new SqlCommand("sp_attach_db @dbname = @name, @filename1 = @data, @filename2 = @log", conn);
                cmd.Parameters.AddWithValue("@name", database);
                cmd.Parameters.AddWithValue("@data", data);
                cmd.Parameters.AddWithValue("@log", installDir + "Data/" + database + "_log.ldf");
                cmd.ExecuteNonQuery();
            }
            using (RegistryKey entry = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\" + database))
            {
                entry.SetValue("DisplayName", displayName);
                entry.SetValue("InstallLocation", installDir);
            }
        }

        //writes a product database file holding application_settings with one row; an .mdf gets its
        //_log.ldf beside it; old files (2007-09) name their logical files as the backups of those years do
        public static void Write(string file, string dbVersion, bool old)
        {
            File.Delete(file);
            string logical = old ? "SOSHOME" : "SOSHOME22";
            Engine.CreateDatabaseFile(file, logical + "_dat", logical + "_log");
            Engine.Run(file, "CREATE TABLE application_settings (product_id TEXT, show_registration_ind TEXT, registration_completed_ind TEXT, installed_date TEXT, app_enabled_ind TEXT, registration_license TEXT, db_version nchar(20), app_version TEXT); INSERT INTO application_settings VALUES ('1', '1', '0', @date, '1', '', @version, '')",
                new Dictionary<string, string> { { "@date", DateTime.Now.ToString("yyyy-MM-dd") }, { "@version", dbVersion } });
            if (file.EndsWith(".mdf", StringComparison.OrdinalIgnoreCase))
            {
                File.WriteAllText(file.Substring(0, file.Length - 4) + "_log.ldf", "");
            }
        }
    }
}
