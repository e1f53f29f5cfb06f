using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace SOSDatabaseMigration.Tests
{
    public class ScanTests
    {
        [Fact]
        public void ScanWithNoInstanceSaysNoDatabaseAndEnablesBrowse()
        {
            // Serve is never called here, so no instance runs and the emptied registry keys list
            // nothing to scan.
            using (var m = new Machine())
            {
                m.Open();
                Assert.Equal("No SOS database found to migrate to!", m.Output.Trim());
                Assert.True(m.Get<Button>("bBrowse").Enabled);
            }
        }

        [Fact]
        public void ScanListsTheInstalledDatabasesOfKnownInstances()
        {
            using (var m = new Machine())
            {
                // SOSHOME90 is served in addition to SOSHOME80 and SOSHOME309, which Serve always
                // adds with their passwords.
                m.Serve("SOSHOME90", "<SA_PASSWORD_SOSHOME90>");
                m.Install("SOSHOME80", "SOSHOME2014", "9.1.10.0");
                m.Install("SOSHOME309", "SOSHOME2011", "6.1.0.17");
                m.Install("SOSHOME309", "SOSHOME2012", "7.1.0.19");
                m.Install("SOSHOME80", "SOSHOME2013", "8.1.14.0");
                // Deleting SOSHOME2013's uninstall key keeps it out of the expected list, although
                // its database still exists on SOSHOME80.
                Registry.LocalMachine.DeleteSubKey(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\SOSHOME2013");
                // SOSHOME2015 sits on the extra instance, and the expected list leaves it out, so
                // only SOSHOME80 and SOSHOME309 are scanned.
                m.Install("SOSHOME90", "SOSHOME2015", "10.1.5.0");
                m.Open();
                var list = m.Get<ComboBox>("ddSOSDB");
                // The items are sorted before comparing, so the tool's listing order does not
                // matter; DisplayName turns SOSHOME2011 into "Switched-On Schoolhouse 2011 - Home
                // Edition Database" by dropping the first seven characters.
                Assert.Equal(new[] { "SOSHOME2011", "SOSHOME2012", "SOSHOME2014" }.Select(Machine.DisplayName), list.Items.Cast<string>().OrderBy(s => s));
                Assert.Equal(0, list.SelectedIndex);
                // LDB holds the bare database name, so it is mapped through DisplayName before it
                // is compared with the selected item.
                Assert.Equal(Machine.DisplayName(m.Get<Label>("LDB").Text), list.Items[0]);
                Assert.Equal("Database you are trying to migrate to is: " + list.Items[0], m.Output.Trim());
            }
        }

        [Fact]
        public void ChoosingATargetShowsItsDatabase()
        {
            using (var m = new Machine())
            {
                m.Serve();
                m.Install("SOSHOME309", "SOSHOME2011", "6.1.0.17");
                m.Install("SOSHOME309", "SOSHOME2012", "7.1.0.19");
                m.Open();
                string first = m.Get<Label>("LDB").Text;
                // Select waits for the change to finish, so LDB and the output are already updated
                // when they are read.
                m.Select(1);
                var list = m.Get<ComboBox>("ddSOSDB");
                Assert.NotEqual(first, m.Get<Label>("LDB").Text);
                Assert.Equal(Machine.DisplayName(m.Get<Label>("LDB").Text), list.Items[1]);
                Assert.Equal("Database you are trying to migrate to is: " + list.Items[1], m.Output.Trim());
            }
        }
    }

    public class LoadTests
    {
        /// <summary>
        /// A loaded file is attached as a database named sos20xx, and the name must match exactly.
        /// </summary>
        private static bool Loaded(Machine m, string instance)
        {
            return m.Query(instance, "SELECT name FROM sys.databases").Any(r => r[0] == "sos20xx");
        }

        [Fact]
        public void LoadingAnOlderBackupEnablesMigrate()
        {
            using (var m = new Machine())
            {
                m.OpenOnTarget2012();
                m.Load(m.File("SOSHOME2010.bak", "5.1.0.20"));
                Assert.Equal("SOSHOME2010", m.Get<Label>("LVersion").Text);
                Assert.True(m.Get<Button>("bMigrate").Enabled);
                Assert.Equal("You will be migrating SOSHOME2010 to the selected database of " + Machine.DisplayName("SOSHOME2012"), m.Output.Trim());
                // The file is loaded on SOSHOME309, the instance of the selected target.
                Assert.True(Loaded(m, "SOSHOME309"));
            }
        }

        [Fact]
        public void LoadingAnMdfWithItsLogAndAnOldStyleBackup()
        {
            using (var m = new Machine())
            {
                string dir = m.OpenOnTarget2012();
                m.Load(m.File("SOSHOME2011.mdf", "6.1.0.17"));
                Assert.Equal("SOSHOME2011", m.Get<Label>("LVersion").Text);
                Assert.True(m.Get<Button>("bMigrate").Enabled);
                // Loading an mdf leaves its log under data/temp in the target's install folder.
                Assert.True(File.Exists(dir + "data/temp/sos20xx_log.ldf"));
                m.Load(m.File("SOSHOME2009.bak", "4.1.0.31", old: true));
                Assert.Equal("SOSHOME2009", m.Get<Label>("LVersion").Text);
                Assert.True(m.Get<Button>("bMigrate").Enabled);
                // Loading a backup after the mdf removes that data/temp folder.
                Assert.False(Directory.Exists(dir + "data/temp"));
            }
        }

        [Fact]
        public void RefusedFilesLeaveMigrateDisabled()
        {
            using (var m = new Machine())
            {
                m.OpenOnTarget2012();
                // This path under Root is never created.
                m.Load(m.Root + "missing.bak");
                Assert.Equal("The file path you typed or browsed to does not exist", m.Output.Trim());
                Assert.False(m.Get<Button>("bMigrate").Enabled);
                m.BrowseAndCancel();
                // Cancelling the dialog must leave the path box usable.
                Assert.True(m.Get<TextBox>("textBakMdf").Enabled);
                m.Load(m.File("SOSHOME2013.bak", "8.1.14.0"));
                Assert.StartsWith("Sorry you can not Migrate a newer version", m.Output);
                Assert.False(m.Get<Button>("bMigrate").Enabled);
                m.Load(m.File("unknown.bak", "1.0.0.0"));
                Assert.Equal("Invalid", m.Get<Label>("LVersion").Text);
                Assert.StartsWith("Sorry you can not Migrate the selected MDF or BAK file", m.Output);
                Assert.False(m.Get<Button>("bMigrate").Enabled);
            }
        }

        [Fact]
        public void ChoosingAnotherTargetLoadsTheFileOnItsInstance()
        {
            using (var m = new Machine())
            {
                m.Serve();
                m.Install("SOSHOME80", "SOSHOME2014", "9.1.10.0");
                m.Install("SOSHOME309", "SOSHOME2012", "7.1.0.19");
                m.Open();
                m.Load(m.File("SOSHOME2011.bak", "6.1.0.17"));
                // The list order decides which target comes first, so the first instance is worked
                // out from LDB: SOSHOME2014 means SOSHOME80, which makes SOSHOME309 the one after
                // Select(1).
                string before = m.Get<Label>("LDB").Text == "SOSHOME2014" ? "SOSHOME80" : "SOSHOME309";
                string after = before == "SOSHOME80" ? "SOSHOME309" : "SOSHOME80";
                Assert.True(Loaded(m, before));
                m.Select(1);
                Assert.True(Loaded(m, after));
                // Switching targets moves the file, dropping it from the earlier instance.
                Assert.False(Loaded(m, before));
                Assert.Equal("SOSHOME2011", m.Get<Label>("LVersion").Text);
                Assert.True(m.Get<Button>("bMigrate").Enabled);
            }
        }

        [Fact]
        public void ExitDropsTheLoadedFile()
        {
            using (var m = new Machine())
            {
                string dir = m.OpenOnTarget2012();
                m.Load(m.File("SOSHOME2011.mdf", "6.1.0.17"));
                Assert.True(Directory.Exists(dir + "data/temp"));
                // Closing the main form ends Application.Run, which raises the application's exit.
                m.Form.BeginInvoke(new Action(m.Form.Close));
                Application.Run(m.Form);
                Assert.False(Loaded(m, "SOSHOME309"));
                Assert.False(Directory.Exists(dir + "data/temp"));
            }
        }
    }

    public class MigrateTests
    {
        private static void AssertFinished(Machine m)
        {
            Assert.Contains("Finished you are done!", m.Output);
            // The check ignores case, so any "error" or "Error" fails it, and the output is passed
            // as the failure message.
            Assert.True(m.Output.IndexOf("err", StringComparison.OrdinalIgnoreCase) < 0, m.Output);
        }

        [Fact]
        public void MigrateCarriesTheFileDataAndTheTargetSettingsIntoTheTarget()
        {
            using (var m = new Machine())
            {
                m.Serve();
                string dir = m.Install("SOSHOME309", "SOSHOME2012", "7.1.0.19");
                // These target settings are written before migrating and must come through
                // unchanged.
                m.Query("SOSHOME309", "UPDATE SOSHOME2012..application_settings SET product_id = '77', show_registration_ind = '0', registration_completed_ind = '1', registration_license = 'LICENSE-12'");
                m.Open();
                m.Load(m.File("SOSHOME2010.bak", "5.1.0.20"));
                m.Migrate();
                AssertFinished(m);
                // The only student row is the one from the 2010 file, so the target's data was
                // replaced.
                Assert.Equal("SOSHOME2010.bak", m.Query("SOSHOME309", "SELECT name FROM SOSHOME2012..student").Single()[0]);
                // db_version comes back padded with trailing spaces, and app_version becomes the
                // target's year.
                Assert.Equal(new[] { "77", "0", "1", "LICENSE-12", "7.1.0.19            ", "2012" }, m.Query("SOSHOME309", "SELECT product_id, show_registration_ind, registration_completed_ind, registration_license, db_version, app_version FROM SOSHOME2012..application_settings").Single());
                // A backup of the target is kept in its install folder under this name.
                Assert.True(File.Exists(dir + "Data/tempSOSHOME2012.bak"));
                Assert.Equal("SOSHOME2012", m.Query("SOSHOME309", "SELECT dbname FROM master.dbo.syslogins WHERE name = 'SOSHOME12'").Single()[0]);
                Assert.Equal("SOSHOME12", m.Query("SOSHOME309", "SELECT login_name FROM SOSHOME2012..database_principals WHERE name = 'SOSHOME12'").Single()[0]);
                Assert.Contains("db_owner", m.Query("SOSHOME309", "SELECT role_name FROM SOSHOME2012..database_role_members WHERE member_name = 'SOSHOME12'").Select(r => r[0]));
            }
        }

        [Fact]
        public void AScriptThatCannotRunLeavesTheTargetAsItWas()
        {
            using (var m = new Machine())
            {
                m.OpenOnTarget2012();
                m.Load(m.File("SOSHOME2011.bak", "6.1.0.17"));
                // A machine without osql: it is neither on PATH nor in the current folder.
                string path = Environment.GetEnvironmentVariable("PATH"), folder = Environment.CurrentDirectory;
                // This strips the test folder that Machine's static constructor put in front of
                // PATH.
                Environment.SetEnvironmentVariable("PATH", path.Replace(AppDomain.CurrentDomain.BaseDirectory + ":", ""));
                // Root holds no osql, so a lookup in the current folder fails too.
                Environment.CurrentDirectory = m.Root;
                try
                {
                    m.Migrate();
                }
                finally
                {
                    Environment.SetEnvironmentVariable("PATH", path);
                    Environment.CurrentDirectory = folder;
                }
                Assert.Contains("error running the osql command", m.Output);
                Assert.DoesNotContain("Successful!", m.Output);
                // app_version is still empty, as Install left it, so no script changed the target.
                Assert.Equal("", m.Query("SOSHOME309", "SELECT app_version FROM SOSHOME2012..application_settings").Single()[0]);
            }
        }

        [Fact]
        public void SameYearRestoresWithoutScripts()
        {
            using (var m = new Machine())
            {
                m.OpenOnTarget2012();
                m.Load(m.File("SOSHOME2012.bak", "7.1.0.19"));
                m.Migrate();
                AssertFinished(m);
                Assert.Contains("No migration was needed the SOS was the same version", m.Output);
                // Without scripts, no step reports "migrating".
                Assert.DoesNotContain("migrating", m.Output);
                Assert.Equal("SOSHOME2012.bak", m.Query("SOSHOME309", "SELECT name FROM SOSHOME2012..student").Single()[0]);
            }
        }

        [Fact]
        public void A2009FileRunsThe2009To2011AndThe2011Scripts()
        {
            using (var m = new Machine())
            {
                m.OpenOnTarget2012();
                m.Load(m.File("SOSHOME2009.bak", "4.1.0.36"));
                m.Migrate();
                AssertFinished(m);
                // Output drops carriage returns, so the steps are matched with \n alone.
                Assert.Contains("migrating 2009 to 2011...\nSuccessful!\nmigrating 2011 to 2012...\nSuccessful!", m.Output);
            }
        }
    }
}
