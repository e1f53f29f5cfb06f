/*
 * Runs a WinForms tool that moves data from an SOS backup (.bak) or data file (.mdf) into an SOS
 * database on a local SQL Server instance. On load, a background worker scans the registry for SQL
 * instances and lists each database that matches a known SOS name and has an uninstall entry; the
 * row index in SOSDataInfo always equals the dropdown index. Choosing a file, or changing the
 * selection while a file is chosen, reruns that worker in its second mode: it drops any earlier
 * temporary sos20xx database, restores or attaches the file as sos20xx, and reads the file's
 * version into LVersion. Migrate starts a second worker that backs up the target, runs embedded
 * year-by-year scripts through osql, restores sos20xx over the target and then recreates the
 * target's SQL login and user. enable and disable bracket each background run, and the temporary
 * sos20xx is dropped again when the application exits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
//External
using System.Data.SqlClient;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;
using System.Reflection;
using System.Text.RegularExpressions;

namespace SOSDatabaseMigration
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Selects what bgwSQLDataBases_DoWork does: 0, the default, is the startup scan and 1 is
        /// drop-and-load of the chosen file. It is set to 1 before each later run and never set
        /// back, so only the first run scans.
        /// </summary>
        private int databasesWorkerMode;
        /// <summary>
        /// Row of SOSDataInfo whose instance and install directory received the last sos20xx
        /// created by RestoreAttach. DropSOS20XX uses this row rather than the current selection,
        /// so after the user picks another database the temporary copy is still dropped from the
        /// instance it was made on. Starts at 0.
        /// </summary>
        private int rememberOld;
        /// <summary>
        /// Set by every TextChanged of the path box. bBrowse_Click clears it before the dialog and
        /// reads it afterwards to tell whether the dialog's path started a worker run.
        /// </summary>
        private Boolean pathChanged;
        /// <summary>
        /// When true, registry lookups go under Wow6432Node, the 32-bit view of HKLM on 64-bit
        /// Windows.
        /// </summary>
        private Boolean Is64Bit = Environment.Is64BitOperatingSystem;
        /// <summary>
        /// One row per SOS database found, in the same order as ddSOSDB's items, so
        /// ddSOSDB.SelectedIndex indexes it directly. Columns as filled by FindInstalledSOS: 0 SQL
        /// instance, 1 database name such as SOSHOME2012, 2 install directory (callers append data
        /// paths to it with no separator, so it is expected to end with a backslash), 3 display
        /// name shown in the dropdown, 4 login password, 5 SQL user and login name, 6 expected
        /// db_version. At most 10 rows fit.
        /// </summary>
        private string[,] SOSDataInfo = new string[10, 7];

        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The scan starts before the other handlers are attached. The scan's Invoke calls wait for
        /// the UI thread, which finishes this method first, so the SelectedIndexChanged handler is
        /// already in place when the scan selects its first item.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            //bgwSQLDataBases will be a thread that finds the installed SOS databases in the background
            bgwSQLDataBases.DoWork += new DoWorkEventHandler(bgwSQLDataBases_DoWork);
            bgwSQLDataBases.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bgwSQLDataBases_RunWorkerCompleted);
            // databasesWorkerMode is still 0, so this run only scans. The designer starts the
            // controls disabled, and this run's completion enables them.
            bgwSQLDataBases.RunWorkerAsync(); //will run the Thread in the background

            //bgwMigrate will be an thread that will do the migration in the background
            bgwMigrate.DoWork += new DoWorkEventHandler(bgwMigrate_DoWork);
            bgwMigrate.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bgwMigrate_RunWorkerCompleted);

            bBrowse.Click += new EventHandler(bBrowse_Click);
            bMigrate.Click += new EventHandler(bMigrate_Click);
            ddSOSDB.SelectedIndexChanged += new EventHandler(ddSOSDB_SelectedIndexChanged);
            textBakMdf.TextChanged += new EventHandler(textBakMdf_TextChanged);
            // OnApplicationExit drops any leftover sos20xx, so the temporary database does not
            // outlive the tool.
            Application.ApplicationExit += new EventHandler(OnApplicationExit);
        }

        //The background thread of the program where installed SOS databases are found to compare again later
        private void bgwSQLDataBases_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs the scan when databasesWorkerMode is 0 and the drop-and-load when it is 1.
            string databaseName;
            string password;
            // System databases and one other name that are never checked against the known SOS
            // database names.
            string[] SQLDBExceptions = new string[5] { "master", "tempdb", "model", "msdb", "MMUPDATE0" };
            switch (databasesWorkerMode)
            {
                case 0:
                {
                    // disable changes controls, so it runs on the UI thread through Invoke.
                    Invoke(new Action(disable));
                    rtbOut.AppendText("Loading... Please wait...\n\r", Color.Black, 16);
                    // Number of matches so far. It is both the next free SOSDataInfo row and the
                    // index the next dropdown item will get.
                    int count = 0;
                    try
                    {
                        RegistryKey SQLInstanceNames;
                        //checks out the InstanceNames key for named instances of SQL
                        if (Is64Bit)
                        {
                            // If the Instance Names key is missing, OpenSubKey returns null and
                            // GetSubKeyNames below throws a NullReferenceException, which the
                            // outer catch turns into the "No SOS database found" message.
                            SQLInstanceNames = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\Microsoft\\Microsoft SQL Server\\Instance Names");
                        }
                        else
                        {
                            SQLInstanceNames = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Microsoft SQL Server\\Instance Names");
                        }

                        // Each subkey's value names are taken as instance names. An instance
                        // listed under more than one subkey is visited once per listing.
                        foreach (String SQLInstance in SQLInstanceNames.GetSubKeyNames())
                        {
                            RegistryKey SQLName = SQLInstanceNames.OpenSubKey(SQLInstance);
                            foreach (var instance in SQLName.GetValueNames())
                            {
                                password = getPassword(instance);        //automatically get the sa password for the corresponding SQL Database instance
                                // Only the two instances getPassword knows are tried. Any other
                                // instance gives "invalid" and is skipped without a connection
                                // attempt.
                                if (password != "invalid")
                                {
                                    // The three-second timeout keeps a stopped or unreachable
                                    // instance from stalling the scan for long.
                                    string conString = "server=localhost\\" + instance + ";uid=sa;pwd=" + password + ";Connection Timeout=3";
                                    using (SqlConnection sqlConn = new SqlConnection(conString))
                                    {
                                        //Try to connect to the selected SQL instance
                                        try
                                        {
                                            sqlConn.Open();
                                            // Every database on the instance is listed, and the
                                            // system ones named above are filtered out in the
                                            // loop.
                                            using (SqlCommand sqlCmd = new SqlCommand("SELECT name from sys.databases", sqlConn))
                                            {
                                                using (var reader = sqlCmd.ExecuteReader())
                                                {
                                                    while (reader.Read())
                                                    {
                                                        //open of specific databases on specific SQL instances because of a backup specification per SQL instance and Database
                                                        if (!SQLDBExceptions.Contains(reader[0] + ""))
                                                        {
                                                            databaseName = reader[0] + "";
                                                            // Upper-cased so that FindInstalledSOS's case
                                                            // labels, which are all upper case, match whatever
                                                            // case the server reports.
                                                            databaseName = databaseName.ToUpper();
                                                            // On a match, FindInstalledSOS has filled row count,
                                                            // and the dropdown item added next gets that same
                                                            // index, which keeps rows and items aligned. A name
                                                            // that does not match, or whose uninstall entry is
                                                            // not found, adds nothing and leaves count
                                                            // unchanged.
                                                            if (FindInstalledSOS(instance, databaseName, count))
                                                            {
                                                                Invoke(new Action(() => ddSOSDB.Items.Add(SOSDataInfo[count, 3])));
                                                                count++;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            sqlConn.Close();
                                        }
                                        catch
                                        {
                                            //do nothing just wont add anything to the ddSOSDB
                                        }
                                    }
                                }
                            }
                        }
                        //set the dropdown to first selected by default
                        if (ddSOSDB.Items.Count != 0)
                        {
                            // Selecting index 0 raises ddSOSDB_SelectedIndexChanged on the UI
                            // thread. That handler clears the output, asks to close any running
                            // SOS programs and sets LDB itself.
                            Invoke(new Action(() => ddSOSDB.SelectedIndex = 0));
                            //after the dropdown was populated and the first database selected the default it to LDB text
                            Invoke(new Action(() => LDB.Text = SOSDataInfo[0, 1]));
                        }

                        //adding in after db dropdown selected default
                        // The workers clear the box on its own thread: under Mono a clear from another
                        // thread races the box's painting and the paint throws.
                        rtbOut.Invoke(new Action(rtbOut.Clear));
                        if (ddSOSDB.SelectedItem != null)
                        {
                            rtbOut.AppendText("Database you are trying to migrate to is: ", Color.Black, 12);
                            rtbOut.AppendText(ddSOSDB.SelectedItem + "\r\n", Color.Brown, 12);
                        }
                        else
                        {
                            // Also reached when instances were found but none held a known SOS
                            // database with an uninstall entry.
                            rtbOut.AppendText("No SOS database found to migrate to!\r\n", Color.Red, 12);
                        }
                    }
                    catch (Exception ex)
                    {
                        rtbOut.Invoke(new Action(rtbOut.Clear));
                        // A NullReferenceException, matched here by its message text, is treated
                        // as a missing registry key and reported as no database found rather than
                        // as an error.
                        if (ex.Message.Contains("Object reference not set to an instance of an object"))
                        {
                            rtbOut.AppendText("No SOS database found to migrate to!\r\n", Color.Red, 12);
                        }
                        else
                        {
                            // Any other error shows the full exception text.
                            rtbOut.AppendText("Error getting SQL instances or databases: " + ex + "\r\n", Color.Red, 10);
                        }
                    }
                    break;
                }
                case 1:
                    // Drop comes before load because sos20xx is a fixed name, and an earlier
                    // temporary copy must be gone before RestoreAttach restores or attaches the
                    // new file under that name.
                    DropSOS20XX();
                    RestoreAttach();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Runs on the UI thread after either mode. It re-enables the inputs but leaves bMigrate as
        /// RestoreAttach or the handlers set it.
        /// </summary>
        private void bgwSQLDataBases_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            enable();
        }

        //The background thread of the program where the migration takes place
        private void bgwMigrate_DoWork(object sender, DoWorkEventArgs e)
        {
            // Set when the chain ends with the 2009-to-2010 step. In that case the final backup of
            // sos20xx and its restore over the target are not done.
            bool skip2009 = false;
            // Process names checked before the databases are touched. ddSOSDB_SelectedIndexChanged
            // uses the same list.
            string[] ProgramProcessCheck = new string[5] { "SOSHApp", "SOSHStudentApp", "SOSAdmin", "SOSStudent", "SOSTeacher" };
            //check for SOS application running before we continue
            foreach (Process clsProcess in Process.GetProcesses())
            {
                if (ProgramProcessCheck.Contains(clsProcess.ProcessName))
                {
                    // The dialog must be shown on the UI thread, so it runs through Invoke and its
                    // result is passed back. Answering No returns before any backup, and bMigrate
                    // stays disabled from the click, so the user must pick a database or file
                    // again to retry.
                    DialogResult result1 = (DialogResult)Invoke(new Func<DialogResult>(() => MessageBox.Show(clsProcess.ProcessName + " application will be closed to continue y/n ?", "Program needs to be closed", MessageBoxButtons.YesNo)));
                    if (result1 == DialogResult.Yes)
                    {
                        // Kill does not wait for the process to end before the loop moves on.
                        clsProcess.Kill();
                    }
                    else
                    {
                        return;
                    }
                }
            }

            // Everything below uses the selected row: column 0 picks the instance and its sa
            // password, and column 2 gives the install directory.
            string password = getPassword(SOSDataInfo[ddSOSDB.SelectedIndex, 0]);
            string conString = "server=localhost\\" + SOSDataInfo[ddSOSDB.SelectedIndex, 0] + ";uid=sa;pwd=" + password + ";Connection Timeout=3";
            using (SqlConnection sqlConn = new SqlConnection(conString))
            {
                try
                {
                    // Clearing the pool for this connection string makes the open below create a
                    // new physical connection instead of reusing a pooled one.
                    SqlConnection.ClearPool(sqlConn);
                    sqlConn.Open();
                    rtbOut.Invoke(new Action(rtbOut.Clear));
                    //backup the current database before anything is changed
                    SqlCommand sqlCmd = new SqlCommand("backup database " + LDB.Text + " to disk = '" + SOSDataInfo[ddSOSDB.SelectedIndex, 2] + @"Data\temp" + LDB.Text + ".bak' with INIT", sqlConn);
                    rtbOut.AppendText("Making a backup of the current SOS database", Color.Black, 12);
                    rtbOut.AppendText(" " + ddSOSDB.SelectedItem, Color.Brown, 12);
                    rtbOut.AppendText(" to ", Color.Black, 12);
                    rtbOut.AppendText(SOSDataInfo[ddSOSDB.SelectedIndex, 2] + @"Data\temp" + LDB.Text + ".bak" + "\r\n", Color.Blue, 12);
                    // 480 seconds, the same limit used for every backup and restore in this class.
                    sqlCmd.CommandTimeout = 480;
                    sqlCmd.ExecuteNonQuery();
                    rtbOut.AppendText("Backup made Successfully!\r\n\n", Color.LimeGreen, 12);
                }
                catch (Exception ex)
                {
                    // Any failure here stops the migration before the target is changed.
                    rtbOut.AppendText("Error backing up the current database: " + ex + "\r\n", Color.Red, 12);
                    sqlConn.Close();
                    return;
                }
                // Seven settings of the target database, in the order of the SELECT below. Index 6
                // is the target's db_version, which is checked again at the end.
                string[] AppSettings = new string[7];
                try
                {
                    // The table is qualified with the target's name, so the read does not depend
                    // on the connection's current database.
                    using (SqlCommand sqlCmd = new SqlCommand("SELECT [product_id], [show_registration_ind], [registration_completed_ind], [installed_date], [app_enabled_ind], [registration_license], [db_version] from [" + LDB.Text + "].[dbo].[application_settings]", sqlConn))
                    {
                        using (IDataReader reader = sqlCmd.ExecuteReader())
                        {
                            // If the table has several rows, the last one read wins. DBNull values
                            // become empty strings through the string concatenation.
                            while (reader.Read())
                            {
                                for (int i = 0; i < AppSettings.Length; i++)
                                {
                                    AppSettings[i] = reader[i] + "";
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Stops before any script runs. The backup made above is left in place.
                    rtbOut.AppendText("Error reading application_settings of current database: " + ex + "\r\n", Color.Red, 12);
                    sqlConn.Close();
                    return;
                }
                // Different names mean a chain of scripts is needed. An equal name means the file
                // only has to be restored over the target.
                if (LVersion.Text != LDB.Text)
                {
                    rtbOut.AppendText("Now trying to migrate", Color.Black, 12);
                    rtbOut.AppendText(" " + LVersion.Text, Color.Brown, 12);
                    rtbOut.AppendText(" to", Color.Black, 12);
                    rtbOut.AppendText(" " + ddSOSDB.SelectedItem + "\r\n", Color.Blue, 12);

                    //take off the last 4 chars of the database name e.g. SOSHOME2009 -> SOSHOME
                    string scriptPrefix = LDB.Text.Remove(LDB.Text.Length - 4, 4);
                    // LDB only ever holds SOSHOME names taken from FindInstalledSOS, so the prefix
                    // is H here. Any other name would make the scripts be looked up under S.
                    if (scriptPrefix == "SOSHOME")
                    { scriptPrefix = "H"; }
                    else { scriptPrefix = "S"; }

                    //This is to get the Current DB's Year version
                    int YearDB = Convert.ToInt32(Regex.Match(LDB.Text, @"\d+").Value);
                    //This is to get the MDF or BAK version file Year version
                    int YearVersion = Convert.ToInt32(Regex.Match(LVersion.Text, @"\d+").Value);

                    try
                    {

                        // Worked example, file SOSHOME2005 into target SOSHOME2012. At i=2005,
                        // script H2005 runs and i jumps to 2008. H2008 then runs 2008 to 2009. At
                        // 2009 the combined H200911 runs and i jumps to 2011. H2011 then runs 2011
                        // to 2012, and the loop ends at 2012. A false from any script returns at
                        // once, before the target is replaced.
                        for (int i = YearVersion; i < YearDB; i++)
                        {
                            //2009 jump to 2011 breaks out of loop
                            if (i == 2009 && YearDB >= 2011)
                            {
                                rtbOut.AppendText("migrating 2009 to 2011...\r\n", Color.Black, 12);
                                if (!MigrateMaker(scriptPrefix + "200911"))
                                {
                                    sqlConn.Close();
                                    return;
                                }
                                // Set to 2010 so the loop's increment moves on to 2011, the step
                                // after the combined 2009-to-2011 script.
                                i = 2010;
                            }
                            else if (i >= 2008)
                            {
                                rtbOut.AppendText("migrating " + i + " to " + (i + 1) + "...\r\n", Color.Black, 12);
                                if (!MigrateMaker(scriptPrefix + i))
                                {
                                    sqlConn.Close();
                                    return;
                                }
                                //2009 to 2010 does not move the migrated data afterwards
                                if (i == 2009 && YearDB == 2010)
                                {
                                    skip2009 = true;
                                }
                            }
                            else if (i < 2008)
                            {
                                rtbOut.AppendText("migrating " + i + " to 2008...\r\n", Color.Black, 12);
                                if (!MigrateMaker(scriptPrefix + i))
                                {
                                    sqlConn.Close();
                                    return;
                                }
                                // Set to 2007 so the increment lands on 2008: each year before
                                // 2008 has a single script that goes straight to 2008.
                                i = 2007;
                            }
                            // Printed after each script that returned true.
                            rtbOut.AppendText("Successful!\r\n", Color.LimeGreen, 12);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A script that returns false has already logged its own error. This catch
                        // covers exceptions that escape the loop itself.
                        rtbOut.AppendText("Error running the SQL migration Scripts: " + ex + "\r\n", Color.Red, 12);
                        sqlConn.Close();
                        return;
                    }
                    try
                    {
                        //carry the version and the settings of the current database over to the migrated data
                        SqlCommand sqlCmd = new SqlCommand("Update sos20XX..application_settings Set db_version = @dbVersion, app_version = @appVersion, product_id = @productId, show_registration_ind = @showRegistration, registration_completed_ind = @registrationCompleted, installed_date = @installedDate, app_enabled_ind = @appEnabled, registration_license = @registrationLicense", sqlConn);
                        // The target row's expected version (column 6) becomes db_version and the
                        // target year becomes app_version, so the migrated data reports the
                        // target's release. The ?? turns a null into an empty string before it
                        // becomes a parameter.
                        sqlCmd.Parameters.AddWithValue("@dbVersion", SOSDataInfo[ddSOSDB.SelectedIndex, 6] ?? "");
                        sqlCmd.Parameters.AddWithValue("@appVersion", YearDB.ToString());
                        // The remaining values are the target's own settings read earlier, so
                        // registration and install data carry over instead of coming from the
                        // file. Six of the seven read values are used; index 6, the old
                        // db_version, is replaced above.
                        sqlCmd.Parameters.AddWithValue("@productId", AppSettings[0] ?? "");
                        sqlCmd.Parameters.AddWithValue("@showRegistration", AppSettings[1] ?? "");
                        sqlCmd.Parameters.AddWithValue("@registrationCompleted", AppSettings[2] ?? "");
                        sqlCmd.Parameters.AddWithValue("@installedDate", AppSettings[3] ?? "");
                        sqlCmd.Parameters.AddWithValue("@appEnabled", AppSettings[4] ?? "");
                        sqlCmd.Parameters.AddWithValue("@registrationLicense", AppSettings[5] ?? "");
                        sqlCmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        rtbOut.AppendText("Error updating the migrated database version number and year: " + ex, Color.Red, 12);
                        sqlConn.Close();
                        return;
                    }
                    try
                    {
                        // When skip2009 is set, sos20xx is left as it is and the target is not
                        // restored from it.
                        if (!skip2009)
                        {
                            rtbOut.AppendText("Moving the migrated Data to the current SOS DataBase\r\n", Color.Black, 12);
                            // sos20xx is copied into the target through a backup file: it is
                            // backed up to <install dir>Data\Migrated.bak, and that file is
                            // restored WITH REPLACE under the target database name.
                            SqlCommand sqlCmd = new SqlCommand("backup database SOS20xx to disk = '" + SOSDataInfo[ddSOSDB.SelectedIndex, 2] + @"Data\Migrated.bak' with INIT", sqlConn);
                            sqlCmd.CommandTimeout = 480;
                            sqlCmd.ExecuteNonQuery();
                            sqlCmd = new SqlCommand("restore database " + LDB.Text + " from disk = '" + SOSDataInfo[ddSOSDB.SelectedIndex, 2] + @"Data\Migrated.bak' with replace", sqlConn);
                            sqlCmd.CommandTimeout = 480;
                            sqlCmd.ExecuteNonQuery();
                            rtbOut.AppendText("Was successful!\r\n\n", Color.LimeGreen, 12);
                        }
                    }
                    catch (Exception ex)
                    {
                        rtbOut.AppendText("Error occured on backing up migration and restoring to current database: " + ex + "\r\n", Color.Red, 12);
                        sqlConn.Close();
                        return;
                    }
                }
                else
                {
                    // Same-year case. Only a 2009 file may need a patch script before the restore.
                    if (LVersion.Text == "SOSHOME2009")
                    {
                        try
                        {
                            //we are going 2009 to 2009, a b31 file still needs the b36 patch script
                            SqlCommand sqlCmd = new SqlCommand("Use sos20xx", sqlConn);
                            // sos20xx holds the loaded file, so its db_version decides whether the
                            // patch script runs.
                            sqlCmd.ExecuteNonQuery();
                            sqlCmd = new SqlCommand("Select db_version from application_settings", sqlConn);
                            // The scalar is compared as padded text, the version followed by
                            // trailing spaces up to 20 characters, the same form SOSyear lists.
                            if ((sqlCmd.ExecuteScalar() + "") == "4.1.0.31            ")
                            {
                                rtbOut.AppendText("migrating 2009 b31 to 2009 b36...\r\n", Color.Black, 12);
                                // H20093136 is an embedded script name formed the same way as the
                                // names in the year chain.
                                if (!MigrateMaker("H" + "20093136"))
                                {
                                    sqlConn.Close();
                                    return;
                                }
                                rtbOut.AppendText("Successful!\r\n\n", Color.LimeGreen, 12);
                            }
                        }
                        catch (Exception ex)
                        {
                            rtbOut.AppendText("Error with SOSHOME2009 to SOSHOME2009 restore: " + ex + "\r\n", Color.Red, 12);
                            sqlConn.Close();
                            return;
                        }
                    }
                    rtbOut.AppendText("Now trying to Restore", Color.Black, 12);
                    rtbOut.AppendText(" " + LVersion.Text, Color.Brown, 12);
                    rtbOut.AppendText(" to", Color.Black, 12);
                    rtbOut.AppendText(" " + ddSOSDB.SelectedItem + "\r\n", Color.Blue, 12);
                    rtbOut.AppendText("No migration was needed the SOS was the same version\r\n", Color.Black, 12);
                    try
                    {
                        // Same backup-and-restore step as in the migration branch, done here
                        // without any script.
                        SqlCommand sqlCmd = new SqlCommand("backup database SOS20xx to disk = '" + SOSDataInfo[ddSOSDB.SelectedIndex, 2] + @"Data\Migrated.bak' with INIT", sqlConn);
                        sqlCmd.CommandTimeout = 480;
                        sqlCmd.ExecuteNonQuery();
                        sqlCmd = new SqlCommand("restore database " + LDB.Text + " from disk = '" + SOSDataInfo[ddSOSDB.SelectedIndex, 2] + @"Data\Migrated.bak' with replace", sqlConn);
                        sqlCmd.CommandTimeout = 480;
                        sqlCmd.ExecuteNonQuery();
                        rtbOut.AppendText("Restoring database was Successful!\r\n", Color.LimeGreen, 12);
                    }
                    catch (Exception ex)
                    {
                        rtbOut.AppendText("Restoring Database " + LVersion.Text + " has failed with error: " + ex + "\r\n", Color.Red, 12);
                        sqlConn.Close();
                        return;
                    }
                }
                // Runs after both branches. Restoring over the target brings in that database's
                // own user, whose link to the server login may no longer hold. The steps below
                // drop and recreate the login and user from row columns 4 and 5 and then relink
                // them.
                rtbOut.AppendText("Trying to recreate user for current database\r\n", Color.Black, 12);
                try
                {
                    // Each existence check lets its step succeed whether or not the object was
                    // there, so a repeated run does not fail on a missing or existing name.
                    SqlCommand sqlCmd = new SqlCommand("IF  EXISTS (SELECT * FROM master.dbo.syslogins WHERE name = N'" + SOSDataInfo[ddSOSDB.SelectedIndex, 5] + "')\nEXEC master.dbo.sp_droplogin @loginame = N'" + SOSDataInfo[ddSOSDB.SelectedIndex, 5] + "'", sqlConn);
                    sqlCmd.ExecuteNonQuery();
                    sqlCmd = new SqlCommand("use Master", sqlConn);
                    sqlCmd.ExecuteNonQuery();
                    // The password comes from column 4 and the default database is the target from
                    // column 1. CHECK_EXPIRATION=OFF keeps the password from expiring.
                    sqlCmd = new SqlCommand("CREATE LOGIN " + SOSDataInfo[ddSOSDB.SelectedIndex, 5] + " WITH PASSWORD=N'" + SOSDataInfo[ddSOSDB.SelectedIndex, 4] + "', DEFAULT_DATABASE=" + SOSDataInfo[ddSOSDB.SelectedIndex, 1] + ", DEFAULT_LANGUAGE=us_english, CHECK_EXPIRATION=OFF, CHECK_POLICY=ON", sqlConn);
                    sqlCmd.ExecuteNonQuery();
                    sqlCmd = new SqlCommand("use " + SOSDataInfo[ddSOSDB.SelectedIndex, 1], sqlConn);
                    sqlCmd.ExecuteNonQuery();
                    // The schema and user of the same name are dropped before CREATE USER, so the
                    // new user can take that name and that schema as its default.
                    sqlCmd = new SqlCommand("IF  EXISTS (SELECT * FROM sys.schemas WHERE name = N'" + SOSDataInfo[ddSOSDB.SelectedIndex, 5] + "')\ndrop schema " + SOSDataInfo[ddSOSDB.SelectedIndex, 5], sqlConn);
                    sqlCmd.ExecuteNonQuery();
                    sqlCmd = new SqlCommand("IF  EXISTS (SELECT * FROM sys.database_principals WHERE name = N'" + SOSDataInfo[ddSOSDB.SelectedIndex, 5] + "')\ndrop user " + SOSDataInfo[ddSOSDB.SelectedIndex, 5], sqlConn);
                    sqlCmd.ExecuteNonQuery();
                    sqlCmd = new SqlCommand("CREATE USER " + SOSDataInfo[ddSOSDB.SelectedIndex, 5] + " FOR LOGIN " + SOSDataInfo[ddSOSDB.SelectedIndex, 5] + " WITH DEFAULT_SCHEMA=" + SOSDataInfo[ddSOSDB.SelectedIndex, 5], sqlConn);
                    sqlCmd.ExecuteNonQuery();
                    // db_owner and db_backupoperator are granted to the new user inside the target
                    // database.
                    sqlCmd = new SqlCommand("EXEC sp_addrolemember 'db_owner', '" + SOSDataInfo[ddSOSDB.SelectedIndex, 5] + "'", sqlConn);
                    sqlCmd.ExecuteNonQuery();
                    sqlCmd = new SqlCommand("EXEC sp_addrolemember 'db_backupoperator', '" + SOSDataInfo[ddSOSDB.SelectedIndex, 5] + "'", sqlConn);
                    sqlCmd.ExecuteNonQuery();
                    sqlCmd = new SqlCommand("ALTER LOGIN " + SOSDataInfo[ddSOSDB.SelectedIndex, 5] + " Enable", sqlConn);
                    sqlCmd.ExecuteNonQuery();
                    sqlCmd = new SqlCommand("use " + SOSDataInfo[ddSOSDB.SelectedIndex, 1], sqlConn);
                    sqlCmd.ExecuteNonQuery();
                    // sp_change_users_login 'update_one' maps the database user to the server
                    // login of the same name.
                    sqlCmd = new SqlCommand("execute sp_change_users_login 'update_one', '" + SOSDataInfo[ddSOSDB.SelectedIndex, 5] + "', '" + SOSDataInfo[ddSOSDB.SelectedIndex, 5] + "'", sqlConn);
                    sqlCmd.ExecuteNonQuery();
                    rtbOut.AppendText("Recreating the user for: " + SOSDataInfo[ddSOSDB.SelectedIndex, 1] + " worked\r\n\n", Color.LimeGreen, 12);
                }
                catch (Exception ex)
                {
                    rtbOut.AppendText("Error occured recreating user: " + ex + "\r\n", Color.Red, 12);
                    sqlConn.Close();
                    return;
                }
                sqlConn.Close();
                // On success, bMigrate is disabled so the same migration is not started twice.
                // Choosing a database or file again re-enables it through RestoreAttach.
                Invoke(new Action(() => bMigrate.Enabled = false));
                // AppSettings[6] is the target's own db_version as read before the restore. Only
                // that padded 2009 value gets the patch notice.
                if (AppSettings[6] == "4.1.0.31            ")
                {
                    rtbOut.AppendText("The Migration is now complete, but you will need to download the SOS 2009 version 4.1.0.36 patch to complete the migration This download is available at www.patch-downloads.example\r\n", Color.Orange, 14);
                }
                else
                {
                    rtbOut.AppendText("Finished you are done!\r\n", Color.LimeGreen, 20);
                }
                rtbOut.AppendText("To migrate again to pick a different database or file to migrate from.\r\n\n", Color.Black, 10);
            }
        }

        //function to write an embedded SQL migration script out to the SOS data location and then use osql to actually run it
        //because the script contains 'GO' which is a SQL command line thing and not supported by the C# SqlCommand object
        private bool MigrateMaker(string SOSVersion)
        {
            // Scripts are embedded resources named SOSDatabaseMigration.<prefix><year>.sql, e.g.
            // H2011 gives SOSDatabaseMigration.H2011.sql. Each is written to <install
            // dir>data\migrate.sql and run by osql as sa. Errors in both steps, and script errors
            // osql reports, are logged here and return false, so the caller stops before sos20xx
            // is restored over the target.
            try
            {
                // A null stream means no resource has that name, which is reported below.
                using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("SOSDatabaseMigration." + SOSVersion + ".sql"))
                {
                    if (source != null)
                    {
                        // Written under the install directory's data folder so that osql can read
                        // the script by path.
                        using (Stream destination = File.OpenWrite(SOSDataInfo[ddSOSDB.SelectedIndex, 2] + @"data\migrate.sql"))
                        {
                            source.CopyTo(destination);
                        }
                    }
                    else
                    {
                        // The caller treats false as the end of the chain.
                        rtbOut.AppendText("SQL migration script " + SOSVersion + " is missing\r\n", Color.Red, 12);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                rtbOut.AppendText("error making and running SQL migration script: " + ex + "\r\n", Color.Red, 12);
                return false;
            }

            try
            {
                var p = new Process();
                // Only the file name is given, so osql.exe is found through the normal executable
                // search path.
                p.StartInfo.FileName = "osql.exe";
                // -S names the local instance, -U and -P log in as sa with the instance's
                // password, -r sends error messages to standard error, and -i names the script
                // file. The path is quoted so that an install directory containing spaces still
                // works.
                p.StartInfo.Arguments = "-S (local)\\" + SOSDataInfo[ddSOSDB.SelectedIndex, 0] + " -U sa -P " + getPassword(SOSDataInfo[ddSOSDB.SelectedIndex, 0]) + " -r -i \"" + SOSDataInfo[ddSOSDB.SelectedIndex, 2] + "data\\migrate.sql\"";
                p.StartInfo.UseShellExecute = false;
                // Only standard error is redirected, since that is where -r sends the errors this
                // method tests for.
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                p.Start();
                // The error stream is read to its end before WaitForExit, so osql cannot block on
                // a full pipe while this thread waits for it to exit.
                string output = p.StandardError.ReadToEnd();
                p.WaitForExit();
                // Any text at all on standard error counts as failure.
                if (output != "")
                {
                    rtbOut.AppendText("SQL script erros occured, please check: " + output + "\r\n", Color.Red, 12);
                }
                // The script file is removed whether or not the script succeeded, as long as no
                // exception came first.
                if (File.Exists(SOSDataInfo[ddSOSDB.SelectedIndex, 2] + @"data\migrate.sql"))
                {
                    File.Delete(SOSDataInfo[ddSOSDB.SelectedIndex, 2] + @"data\migrate.sql");
                }
                // True only for empty error output. False stops the caller's chain.
                return output == "";
            }
            catch (Exception ex)
            {
                rtbOut.AppendText("error running the osql command to migrate data :" + ex + "\r\n", Color.Red, 12);
                return false;
            }
        }

        private void bgwMigrate_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Re-enables the inputs after the migration worker, whether it finished or returned
            // early.
            enable();
        }

        //function to find the path of the installed SOS database in the registry Uninstaller
        private string FindByDisplayName(RegistryKey parentKey, string name)
        {
            // retrieve list of subkeys
            string[] nameList = parentKey.GetSubKeyNames();

            // search ListOfSubKeys for a match
            for (int i = 0; i < nameList.Length; i++)
            {
                // Returns the InstallLocation of the first subkey whose DisplayName matches name
                // exactly, or an empty string if no subkey matches.
                using (RegistryKey regKey = parentKey.OpenSubKey(nameList[i]))
                {
                    try
                    {
                        // A subkey without DisplayName makes GetValue return null, and ToString
                        // then throws a NullReferenceException. The catch skips those by their
                        // message and keeps looking.
                        if (regKey.GetValue("DisplayName").ToString() == name)
                        {
                            // A matching entry that has no InstallLocation throws the same way and
                            // is skipped, so the search goes on to later subkeys.
                            return regKey.GetValue("InstallLocation").ToString();
                        }
                    }
                    catch (Exception ex)
                    {
                        //do nothing keep going we reach an nishtz value and it really does nothing bad
                        //the object contains an empty value because it's one of the nishtz values and we don't need that thank you
                        if (!ex.Message.Contains("Object reference not set to an instance of an object"))
                        {
                            // Other errors are logged, and the search still continues.
                            rtbOut.AppendText("Error finding the registry key information: " + ex + "\r\n", Color.Red, 12);
                        }
                    }
                }
            }

            // not found
            return ("");
        }

        //function to build the array of installed SOS databases on the computer
        private Boolean FindInstalledSOS(string InstanceName, string DatabaseName, int count)
        {
            // Returns true and fills row count of SOSDataInfo only when the instance and database
            // name form a known pair and an uninstall entry with that display name gives a
            // non-empty install directory. Otherwise the row is left alone and false is returned.
            string UnInstallKey = "";
            string DirectoryPath = "";
            string SOSAppName = "";
            string Password = "";
            string sqlUsername = "";
            string appVersion = "";
            if (Is64Bit)
            {
                UnInstallKey = "Software\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
            }
            else
            {
                UnInstallKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
            }

            // OpenSubKey returns null if the Uninstall key is missing. FindByDisplayName then
            // throws on it, and the scan's per-connection catch skips the rest of that instance.
            RegistryKey UnInstallRegistryKey = Registry.LocalMachine.OpenSubKey(UnInstallKey);
            // SOSHOME80 serves the years 2013 to 2016 and SOSHOME309 the years 2009 to 2012. Each
            // appVersion is the unpadded form of the value SOSyear maps to the same year.
            switch (InstanceName)
            {
                case "SOSHOME80":
                    switch (DatabaseName)
                    {
                        case "SOSHOME2016":
                            SOSAppName = "Switched-On Schoolhouse - Home Edition Database";
                            Password = "<LOGIN_PASSWORD_SOSHOME16>";
                            sqlUsername = "SOSHOME16";
                            appVersion = "11.1.4.0";
                            break;
                        case "SOSHOME2015":
                            SOSAppName = "Switched-On Schoolhouse 2015 - Home Edition Database";
                            Password = "<LOGIN_PASSWORD_SOSHOME15>";
                            sqlUsername = "SOSHOME15";
                            appVersion = "10.1.5.0";
                            break;
                        case "SOSHOME2014":
                            SOSAppName = "Switched-On Schoolhouse 2014 - Home Edition Database";
                            Password = "<LOGIN_PASSWORD_SOSHOME14>";
                            sqlUsername = "SOSHOME14";
                            appVersion = "9.1.10.0";
                            break;
                        case "SOSHOME2013":
                            SOSAppName = "Switched-On Schoolhouse 2013 - Home Edition Database";
                            Password = "<LOGIN_PASSWORD_SOSHOME13>";
                            sqlUsername = "SOSHOME13";
                            appVersion = "8.1.14.0";
                            break;
                        default:
                            return false;
                    }
                    break;
                case "SOSHOME309":
                    switch (DatabaseName)
                    {
                        case "SOSHOME2012":
                            SOSAppName = "Switched-On Schoolhouse 2012 - Home Edition Database";
                            Password = "<LOGIN_PASSWORD_SOSHOME12>";
                            sqlUsername = "SOSHOME12";
                            appVersion = "7.1.0.19";
                            break;
                        case "SOSHOME2011":
                            SOSAppName = "Switched-On Schoolhouse 2011 - Home Edition Database";
                            Password = "<LOGIN_PASSWORD_SOSHOME11>";
                            sqlUsername = "SOSHOME11";
                            appVersion = "6.1.0.17";
                            break;
                        case "SOSHOME2010":
                            SOSAppName = "Switched-On Schoolhouse 2010 - Home Edition Database";
                            Password = "<LOGIN_PASSWORD_SOSHOME10>";
                            sqlUsername = "SOSHOME10";
                            appVersion = "5.1.0.20";
                            break;
                        case "SOSHOME2009":
                            SOSAppName = "Switched-On Schoolhouse 2009 - Home Edition Database";
                            Password = "<LOGIN_PASSWORD_SOSHOME09>";
                            sqlUsername = "SOSHOME09";
                            appVersion = "4.1.0.36";
                            break;
                        default:
                            return false;
                    }
                    break;
                default:
                    return false;
            }
            DirectoryPath = FindByDisplayName(UnInstallRegistryKey, SOSAppName);
            // An empty install path means no uninstall entry matched, so the database is not
            // offered even if it exists on the server.
            if (DirectoryPath != "")
            {
                // A count of 10 or more throws here. The error is logged, and true is still
                // returned.
                try
                {
                    SOSDataInfo[count, 0] = InstanceName;
                    SOSDataInfo[count, 1] = DatabaseName;
                    SOSDataInfo[count, 2] = DirectoryPath;
                    SOSDataInfo[count, 3] = SOSAppName;
                    SOSDataInfo[count, 4] = Password;
                    SOSDataInfo[count, 5] = sqlUsername;
                    SOSDataInfo[count, 6] = appVersion;
                }
                catch (Exception ex)
                {
                    rtbOut.AppendText("Error building database list:" + ex + "\r\n", Color.Red, 12);
                }
                return true;
            }
            return false;
        }

        //function to get the sa account password for each sql instance
        private string getPassword(String SQLInstance)
        {
            // Gives the sa password for the two known instances. Any other name returns the text
            // "invalid", which the scan treats as an instance to skip.
            switch (SQLInstance)
            {
                case "SOSHOME80":
                    return "<SA_PASSWORD_SOSHOME80>";
                case "SOSHOME309":
                    return "<SA_PASSWORD_SOSHOME309>";
                default:
                    return "invalid";
            }
        }

        //when bBrowse is clicked to open a file dialog to find a Backup or MDF to migrate
        private void bBrowse_Click(object sender, EventArgs e)
        {
            // If the dialog changes the path, TextChanged sets pathChanged and may start a worker
            // run. The controls are then left for that run's completion to enable. The flag is
            // cleared first, since typing in the path box sets it too.
            disable();
            pathChanged = false;
            using (FileDialog ofd = new OpenFileDialog())
            {
                ofd.Title = "Select a SOS backup or SQL MDF file";
                ofd.Filter = "Bak or SQL Files (*.bak;*.mdf)|*.bak;*.mdf";
                // TextChanged fires during the assignment below, so pathChanged is already set by
                // the time it is checked.
                if (DialogResult.OK == ofd.ShowDialog())
                {
                    textBakMdf.Text = ofd.FileName;
                }
            }
            // pathChanged stays false when the dialog was cancelled or returned the path already
            // in the box, because assigning the same text raises no TextChanged.
            if (pathChanged == false)
            {
                enable();
            }
            else
            {
                pathChanged = false;
            }
        }

        //when migrate is clicked migrate from selected backup or MDF to selected SOS database
        private void bMigrate_Click(object sender, EventArgs e)
        {
            disable();
            // disable leaves bMigrate alone, so it is turned off separately. It stays off until
            // RestoreAttach enables it again.
            bMigrate.Enabled = false;
            // The worker's completion handler re-enables the other inputs.
            bgwMigrate.RunWorkerAsync();
        }

        //when a different database is selected by user retore if bak or mdf attach if mdf
        //resets all stuff to default
        private void ddSOSDB_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Runs on the UI thread, including when the scan selects the first item. Every change
            // starts from a cleared output and a disabled Migrate button.
            rtbOut.Clear();
            bMigrate.Enabled = false;
            if (ddSOSDB.SelectedItem != null)
            {
                //need this before we show something about sos database selected  causes an error ctoo if sos open
                string[] ProgramProcessCheck = new string[5] { "SOSHApp", "SOSHStudentApp", "SOSAdmin", "SOSStudent", "SOSTeacher" };
                //check for SOS application running before we continue
                foreach (Process clsProcess in Process.GetProcesses())
                {
                    if (ProgramProcessCheck.Contains(clsProcess.ProcessName))
                    {
                        // Answering No closes the whole form, not just this step.
                        DialogResult result1 = MessageBox.Show(clsProcess.ProcessName + " application will be closed to continue y/n ?", "Program needs to be closed", MessageBoxButtons.YesNo);
                        if (result1 == DialogResult.Yes)
                        {
                            clsProcess.Kill();
                        }
                        else
                        {
                            this.Close();
                            return;
                        }
                    }
                }

                // LDB carries the target database name that the migration worker builds into its
                // SQL.
                LDB.Text = SOSDataInfo[ddSOSDB.SelectedIndex, 1];
                rtbOut.AppendText("Database you are trying to migrate to is: ", Color.Black, 12);
                rtbOut.AppendText(ddSOSDB.SelectedItem + "\r\n", Color.Brown, 12);
                // If a valid file is already in the path box, it is loaded again against the newly
                // selected database. DropSOS20XX in that run removes the old copy from the
                // instance in rememberOld.
                if ((textBakMdf.Text.EndsWith(".bak", StringComparison.OrdinalIgnoreCase) || textBakMdf.Text.EndsWith(".mdf", StringComparison.OrdinalIgnoreCase)) && File.Exists(textBakMdf.Text))
                {
                    disable();
                    rtbOut.Clear();
                    databasesWorkerMode = 1;
                    bgwSQLDataBases.RunWorkerAsync();
                }
            }
            else
            {
                rtbOut.AppendText("No SOS database found to migrate to!\r\n", Color.Red, 12);
            }
        }

        //when the textBakMdf textbox is updated with a file path
        private void textBakMdf_TextChanged(object sender, EventArgs e)
        {
            // Set on every change, including the one a Browse dialog makes, which bBrowse_Click
            // then reads.
            pathChanged = true;
            // Each keystroke comes here. Only a name ending in .bak or .mdf, in any letter case,
            // that exists as a file starts a load.
            if (textBakMdf.Text.EndsWith(".bak", StringComparison.OrdinalIgnoreCase) || textBakMdf.Text.EndsWith(".mdf", StringComparison.OrdinalIgnoreCase))
            {
                if (File.Exists(textBakMdf.Text))
                {
                    //This will drop the sos20xx database that was previously used to migrate to before attaching new file if was previous used
                    disable();
                    rtbOut.Clear();
                    databasesWorkerMode = 1;
                    // That run's completion re-enables the inputs.
                    bgwSQLDataBases.RunWorkerAsync();
                }
                else
                {
                    rtbOut.Clear();
                    rtbOut.AppendText("The file path you typed or browsed to does not exist" + "\r\n", Color.Red, 12);
                    bMigrate.Enabled = false;
                }
            }
            else
            {
                // A non-empty LVersion means a file was loaded, so its sos20xx copy is dropped
                // once the path no longer names a .bak or .mdf.
                if (LVersion.Text != "invlaid" && LVersion.Text != "")
                {
                    // Called on the UI thread here, which DropSOS20XX handles with its
                    // InvokeRequired check.
                    DropSOS20XX();
                }
                rtbOut.Clear();
                rtbOut.AppendText("Database you are trying to migrate to is: ", Color.Black, 12);
                rtbOut.AppendText(ddSOSDB.SelectedItem + "\r\n", Color.Brown, 12);
                bMigrate.Enabled = false;
            }
        }
        //This Function will take the User Determined Backup or MDF and attach or restore
        //In order to read the settings of it to see what version it is at
        //Then we can decide to migrate.
        private void RestoreAttach()
        {
            // Set once the file is restored or attached as sos20xx. Reading the version afterwards
            // depends on it.
            bool FlagRestore = false;
            if (ddSOSDB.SelectedItem != null)
            {
                rtbOut.AppendText("Loading BAK or MDF file... Please wait...\r\n", Color.Black, 16);
                try
                {
                    // Connects to the selected row's instance as sa, using the default connect
                    // timeout rather than the scan's three seconds.
                    string conString = "server=localhost\\" + SOSDataInfo[ddSOSDB.SelectedIndex, 0] + ";uid=sa;pwd=" + getPassword(SOSDataInfo[ddSOSDB.SelectedIndex, 0]) + ";";
                    using (SqlConnection sqlConn = new SqlConnection(conString))
                    {
                        SqlConnection.ClearPool(sqlConn);
                        sqlConn.Open();
                        if (textBakMdf.Text.EndsWith(".bak", StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                //22 + = new backup files
                                SqlCommand sqlCmd = new SqlCommand("restore database sos20xx from disk = @bakFile with replace, recovery, move 'SOSHOME22_dat' to '" + SOSDataInfo[ddSOSDB.SelectedIndex, 2] + @"data\sos20xx.mdf', move 'SOSHOME22_log' to '" + SOSDataInfo[ddSOSDB.SelectedIndex, 2] + @"data\sos20xx_log.ldf'", sqlConn);
                                // The backup path goes in as a parameter, while the move targets
                                // are built into the command text.
                                sqlCmd.Parameters.AddWithValue("@bakFile", textBakMdf.Text);
                                sqlCmd.CommandTimeout = 480;
                                sqlCmd.ExecuteNonQuery();
                                FlagRestore = true;
                            }
                            catch (Exception ex)
                            {
                                try
                                {
                                    //2007-09 = old backup files
                                    SqlCommand sqlCmd = new SqlCommand("restore database sos20xx from disk = @bakFile with replace, recovery, move 'SOSHOME_dat' to '" + SOSDataInfo[ddSOSDB.SelectedIndex, 2] + @"data\sos20xx.mdf', move 'SOSHOME_log' to '" + SOSDataInfo[ddSOSDB.SelectedIndex, 2] + @"data\sos20xx_log.ldf'", sqlConn);
                                    sqlCmd.Parameters.AddWithValue("@bakFile", textBakMdf.Text);
                                    sqlCmd.CommandTimeout = 480;
                                    sqlCmd.ExecuteNonQuery();
                                    FlagRestore = true;
                                }
                                catch (Exception ex2)
                                {
                                    rtbOut.Invoke(new Action(rtbOut.Clear));
                                    // Both exceptions are shown, the one from the SOSHOME22 try
                                    // first.
                                    rtbOut.AppendText("restore 22 failed error: " + ex + "\r\n", Color.Red, 10);
                                    rtbOut.AppendText("restore failed error: " + ex2 + "\r\n", Color.Red, 10);
                                    rtbOut.AppendText("You might be selecting a too new of Backup file for the current Database or this file is damaged?!?!\r\n", Color.Orange, 14);
                                    rtbOut.AppendText("Try selecting a new Backup or MDF file, please.\r\n", Color.Black, 14);
                                    sqlConn.Close();
                                    // Migrate stays off until a load succeeds.
                                    Invoke(new Action(() => bMigrate.Enabled = false));
                                    return;
                                }
                            }
                            if (FlagRestore == true)
                            {
                                rtbOut.Invoke(new Action(rtbOut.Clear));
                            }
                        }
                        else
                        {
                            try
                            {
                                //create the data directory if it doesn't exist for a new default SOS install
                                if (!Directory.Exists(SOSDataInfo[ddSOSDB.SelectedIndex, 2] + @"data\temp"))
                                {
                                    Directory.CreateDirectory(SOSDataInfo[ddSOSDB.SelectedIndex, 2] + @"data\temp");
                                }

                                // The chosen file is copied, replacing any earlier copy, and the
                                // copy is attached instead of the user's file.
                                File.Copy(textBakMdf.Text, SOSDataInfo[ddSOSDB.SelectedIndex, 2] + @"data\temp\sos20xx.mdf", true);
                                string Log = textBakMdf.Text;
                                // The log is looked for next to the MDF by name: C:\b\SOS.mdf
                                // gives C:\b\SOS_log.ldf.
                                Log = Log.Substring(0, Log.LastIndexOf('.'));
                                if (File.Exists(Log + "_log.ldf"))
                                {
                                    File.Copy(Log + "_log.ldf", SOSDataInfo[ddSOSDB.SelectedIndex, 2] + @"data\temp\sos20xx_log.ldf", true);
                                    SqlCommand sqlCmd = new SqlCommand("sp_attach_db @dbname = 'sos20xx', @filename1 = '" + SOSDataInfo[ddSOSDB.SelectedIndex, 2] + @"data\temp\sos20xx.mdf', @filename2 = '" + SOSDataInfo[ddSOSDB.SelectedIndex, 2] + @"data\temp\sos20xx_log.ldf'", sqlConn);
                                    try
                                    {
                                        sqlCmd.ExecuteNonQuery();
                                    }
                                    catch (Exception ex)
                                    {
                                        // This message marks an MDF from a newer SQL Server than
                                        // the instance, and the load stops there. Any other
                                        // failure is taken as a bad log file: the copied log is
                                        // deleted and the MDF is attached alone.
                                        if (ex.Message.Contains("This server supports version 612 and earlier"))
                                        {
                                            rtbOut.Invoke(new Action(rtbOut.Clear));
                                            rtbOut.AppendText("Current MDF file you selected is too new for the Database you have selected, please try a different file or Database." + "\r\n", Color.Red, 12);
                                            sqlConn.Close();
                                            Invoke(new Action(() => bMigrate.Enabled = false));
                                            return;
                                        }
                                        rtbOut.AppendText("The LDF file was not found or not working, so trying to attach MDF single file." + "\r\n", Color.Orange, 12);
                                        File.Delete(SOSDataInfo[ddSOSDB.SelectedIndex, 2] + @"data\temp\sos20xx_log.ldf");
                                        sqlCmd = new SqlCommand("EXEC sp_attach_single_file_db @dbname = 'sos20xx', @physname = '" + SOSDataInfo[ddSOSDB.SelectedIndex, 2] + @"data\temp\sos20xx.mdf'", sqlConn);
                                        sqlCmd.ExecuteNonQuery();
                                    }
                                }
                                else
                                {
                                    SqlCommand sqlCmd = new SqlCommand("EXEC sp_attach_single_file_db @dbname = 'sos20xx', @physname = '" + SOSDataInfo[ddSOSDB.SelectedIndex, 2] + @"data\temp\sos20xx.mdf'", sqlConn);
                                    sqlCmd.ExecuteNonQuery();
                                }
                                FlagRestore = true;
                            }
                            catch (Exception ex)
                            {
                                // Copy or attach failures, including a failure of the single-file
                                // attempt, end here and leave Migrate off.
                                rtbOut.AppendText("Error attaching the MDF file: " + ex + "\r\n", Color.Red, 12);
                                sqlConn.Close();
                                Invoke(new Action(() => bMigrate.Enabled = false));
                                return;
                            }
                            if (FlagRestore == true)
                            {
                                rtbOut.Invoke(new Action(rtbOut.Clear));
                            }
                        }
                        if (FlagRestore == true)
                        {
                            try
                            {
                                // The connection's context switches to sos20xx so the unqualified
                                // application_settings below is read from the loaded file.
                                SqlCommand sqlCmd = new SqlCommand("Use sos20xx", sqlConn);
                                sqlCmd.ExecuteNonQuery();
                                sqlCmd = new SqlCommand("Select db_version from application_settings", sqlConn);
                                // The db_version text maps through SOSyear to a name such as
                                // SOSHOME2010, or to Invalid when it is not a listed value. The
                                // label is set on the UI thread.
                                Invoke(new Action<string>(version => LVersion.Text = version), SOSyear(sqlCmd.ExecuteScalar() + ""));
                                if (LVersion.Text != "Invalid")
                                {
                                    Invoke(new Action(() => LVersion.ForeColor = Color.LimeGreen));
                                }
                                else
                                {
                                    Invoke(new Action(() => LVersion.ForeColor = Color.Red));
                                }
                            }
                            catch (Exception ex)
                            {
                                rtbOut.Invoke(new Action(rtbOut.Clear));
                                rtbOut.AppendText("Error accessing the BAK or MDF file's information: " + ex + "\r\n", Color.Red, 12);
                                sqlConn.Close();
                                Invoke(new Action(() => bMigrate.Enabled = false));
                                return;
                            }
                        }
                        sqlConn.Close();
                        // Records which row's instance now holds sos20xx, for the next
                        // DropSOS20XX.
                        rememberOld = ddSOSDB.SelectedIndex;
                    }
                }
                catch (Exception ex)
                {
                    // Connection failures and other unexpected errors clear the output, disable
                    // Migrate and skip the version check below.
                    rtbOut.Invoke(new Action(rtbOut.Clear));
                    Invoke(new Action(() => bMigrate.Enabled = false));
                    rtbOut.AppendText("Error happened in the Restore Action Fucntion: " + ex + "\r\n", Color.Red, 12);
                    return;
                }
                //We don't want SOS2 to go to SOS3 or 4  or of different types SOSH and SOS
                if (LVersion.Text.Remove(LVersion.Text.Length - 4, 4) == LDB.Text.Remove(LDB.Text.Length - 4, 4))
                {
                    //Make migrating to a older year impossible
                    if (Convert.ToInt32(Regex.Match(LVersion.Text, @"\d+").Value) <= Convert.ToInt32(Regex.Match(LDB.Text, @"\d+").Value))
                    {
                        // Example: file SOSHOME2010 and target SOSHOME2012 share the prefix
                        // SOSHOME, and 2010 <= 2012, so Migrate is enabled. Equal years also pass
                        // and take the restore-only path in the migration worker.
                        Invoke(new Action(() => bMigrate.Enabled = true));
                        rtbOut.AppendText("You will be migrating ", Color.Black, 12);
                        rtbOut.AppendText(LVersion.Text, Color.Brown, 12);
                        rtbOut.AppendText(" to the selected database of ", Color.Black, 12);
                        rtbOut.AppendText(ddSOSDB.SelectedItem + "\r\n", Color.Blue, 12);
                    }
                    else
                    {
                        rtbOut.Invoke(new Action(rtbOut.Clear));
                        Invoke(new Action(() => bMigrate.Enabled = false));
                        rtbOut.AppendText("Sorry you can not Migrate a newer version of SOS MDF or BAK file with the current SOS database you have selected, Try different database or file to migrate with!\n\r", Color.Red, 12);
                    }
                }
                else
                {
                    // A version of Invalid leaves Inv after its last four characters are cut,
                    // which never equals an SOSHOME prefix, so an unrecognised file always ends
                    // here.
                    rtbOut.Invoke(new Action(rtbOut.Clear));
                    Invoke(new Action(() => bMigrate.Enabled = false));
                    rtbOut.AppendText("Sorry you can not Migrate the selected MDF or BAK file with the current SOS database you have selected, Try different database or file to migrate with!\n\r", Color.Red, 12);
                }
            }
            else
            {
                // No selection means the scan found nothing to load against.
                rtbOut.Invoke(new Action(rtbOut.Clear));
                rtbOut.AppendText("No SOS database found to migrate to!" + "\r\n", Color.Red, 12);
                Invoke(new Action(() => bMigrate.Enabled = false));
            }
        }
        //Makes sure that when someone selects a new Database to restore
        //that we already refresh the sos20xx with a newly attached or restored MDF file
        private void DropSOS20XX()
        {
            // Does nothing unless a database is selected and an sos20xx data file exists in one of
            // the two places RestoreAttach puts one: data\temp for an attached MDF, data for a
            // restored backup.
            if (ddSOSDB.SelectedItem != null)
            {
                if (File.Exists(SOSDataInfo[rememberOld, 2] + @"data\temp\sos20xx.mdf") || File.Exists(SOSDataInfo[rememberOld, 2] + @"data\sos20xx.mdf"))
                {
                    try
                    {
                        string conString = "server=localhost\\" + SOSDataInfo[rememberOld, 0] + ";uid=sa;pwd=" + getPassword(SOSDataInfo[rememberOld, 0]) + ";";
                        using (SqlConnection sqlConn = new SqlConnection(conString))
                        {
                            // Clearing the pool closes idle pooled connections for this connection
                            // string, such as one left in sos20xx by RestoreAttach, which could
                            // otherwise keep the database in use when it is dropped.
                            SqlConnection.ClearPool(sqlConn);
                            sqlConn.Open();
                            // The drop runs on the instance of rememberOld's row, where the copy
                            // was created.
                            SqlCommand sqlCmd = new SqlCommand("Drop database SOS20XX", sqlConn);
                            sqlCmd.ExecuteNonQuery();
                            sqlConn.Close();
                        }
                        if (Directory.Exists(SOSDataInfo[rememberOld, 2] + @"data\temp"))
                        {
                            // Removes the copied MDF and log together with the folder.
                            Directory.Delete(SOSDataInfo[rememberOld, 2] + @"data\temp", true);
                        }
                        // The load worker calls this too. On the form's own thread, as at exit, no window may be left to invoke on.
                        if (InvokeRequired)
                        {
                            Invoke(new Action(() => LVersion.Text = ""));
                        }
                        else
                        {
                            LVersion.Text = "";
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed drop is only logged, and LVersion keeps its text.
                        rtbOut.AppendText("error trying to drop temp database: " + ex + "\n\r", Color.Red, 12);
                    }
                }
            }
        }

        //determines the sos version based on the sos db
        private string SOSyear(string DBVersion)
        {
            switch (DBVersion)
            {
                case "11.1.4.0            ":
                    return "SOSHOME2016";
                case "10.1.5.0            ":
                    return "SOSHOME2015";
                case "9.1.10.0            ":
                    return "SOSHOME2014";
                case "8.1.14.0            ":
                    return "SOSHOME2013";
                case "7.1.0.19            ":
                    return "SOSHOME2012";
                case "6.1.0.17            ":
                    return "SOSHOME2011";
                case "5.1.0.20            ":
                    return "SOSHOME2010";
                case "4.1.0.31            ":
                    return "SOSHOME2009";
                case "4.1.0.36            ":
                    return "SOSHOME2009";
                case "3.1.0.14            ":
                    return "SOSHOME2008";
                case "2.6.0.5             ":
                    return "SOSHOME2007";
                case "2.3.0.20            ":
                    return "SOSHOME2006";
                case "2.2.3.18            ":
                    return "SOSHOME2005";
                case "2.2.1.14            ":
                    return "SOSHOME2004";
                case "2.2.1.24            ":
                    return "SOSHOME2004";
                default:
                    return "Invalid";
            }
        }

        //makes sure that when the program is closed thatwe do not continue to run with the sos20xx created for migration if one still exists
        private void OnApplicationExit(object sender, EventArgs e)
        {
            DropSOS20XX();
        }

        //me handlers to make things easier
        private void enable()
        {
            // Undoes disable. bMigrate is not touched, since its state depends on whether the
            // loaded file can be migrated.
            this.Cursor = Cursors.Default;
            progressBar1.Style = ProgressBarStyle.Continuous;
            // Speed 0 with the Continuous style leaves the bar still.
            progressBar1.MarqueeAnimationSpeed = 0;
            bBrowse.Enabled = true;
            ddSOSDB.Enabled = true;
            textBakMdf.Enabled = true;
        }
        private void disable()
        {
            // Changes controls, so it is called on the UI thread, either directly or through
            // Invoke.
            this.Cursor = Cursors.WaitCursor;
            progressBar1.Style = ProgressBarStyle.Marquee;
            // Marquee style with a non-zero speed animates the bar while a worker runs.
            progressBar1.MarqueeAnimationSpeed = 19;
            bBrowse.Enabled = false;
            ddSOSDB.Enabled = false;
            textBakMdf.Enabled = false;
        }
    }
}
