using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using SqlServerStub;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SOSDatabaseMigration.Tests
{
    //one test's machine: a temporary folder, the registry keys the tool reads emptied, SQL Server
    //stand-in instances, installed product databases and the tool's form as Program creates it
    public sealed class Machine : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "sosmigration-" + Guid.NewGuid().ToString("N")) + "/";
        public Form1 Form;
        private readonly Dictionary<string, string> passwords = new Dictionary<string, string>();
        private Server server;
        private string changedOffFormThread;

        static Machine()
        {
            // The tool starts osql.exe from PATH; the osql stand-in is built beside the tests.
            Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        public Machine()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Wow6432Node", false);
            Directory.CreateDirectory(Root);
        }

        //the instances the tool knows, with the sa passwords that getPassword gives
        public void Serve(params string[] extra)
        {
            var names = new[] { "SOSHOME80", "<SA_PASSWORD_SOSHOME80>", "SOSHOME309", "<SA_PASSWORD_SOSHOME309>" }.Concat(extra).ToArray();
            for (int i = 0; i < names.Length; i += 2)
            {
                passwords[names[i]] = names[i + 1];
            }
            server = SqlServerStub.Program.Serve(Root + "sql", names);
        }

        public string Install(string instance, string database, string dbVersion)
        {
            Product.Install(instance, passwords[instance], database, DisplayName(database), Root + database + "/", dbVersion);
            return Root + database + "/";
        }

        public static string DisplayName(string database)
        {
            return "Switched-On Schoolhouse " + database.Substring(7) + " - Home Edition Database";
        }

        //a file to migrate from, holding a row of data of its own
        public string File(string name, string dbVersion, bool old = false)
        {
            Product.Write(Root + name, dbVersion, old);
            Engine.Run(Root + name, "CREATE TABLE student (name TEXT); INSERT INTO student VALUES ('" + name + "')", new Dictionary<string, string>());
            return Root + name;
        }

        public List<string[]> Query(string instance, string sql)
        {
            using (var conn = new SqlConnection("server=localhost\\" + instance + ";uid=sa;pwd=" + passwords[instance]))
            {
                conn.Open();
                using (var reader = new SqlCommand(sql, conn).ExecuteReader())
                {
                    var rows = new List<string[]>();
                    while (reader.Read())
                    {
                        rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader[i] + "").ToArray());
                    }
                    return rows;
                }
            }
        }

        //the form, with SOSHOME2012 installed on SOSHOME309 as the only target; returns its install folder
        public string OpenOnTarget2012()
        {
            Serve();
            string dir = Install("SOSHOME309", "SOSHOME2012", "7.1.0.19");
            Open();
            return dir;
        }

        public Form1 Open()
        {
            Form = new Form1();
            // The workers change these controls; each change must reach them on the form's own thread.
            int formThread = Thread.CurrentThread.ManagedThreadId;
            EventHandler changed = (sender, e) => { if (Thread.CurrentThread.ManagedThreadId != formThread) changedOffFormThread = ((Control)sender).Name; };
            Get<Button>("bMigrate").EnabledChanged += changed;
            Get<Label>("LVersion").TextChanged += changed;
            Get<Label>("LDB").TextChanged += changed;
            Get<ComboBox>("ddSOSDB").SelectedIndexChanged += changed;
            Form.Show();
            WaitIdle();
            return Form;
        }

        public T Get<T>(string name) where T : Control
        {
            return (T)Form.Controls.Find(name, true)[0];
        }

        public string Output
        {
            get { return Get<RichTextBox>("rtbOut").Text.Replace("\r", ""); }
        }

        //types a path, as the user does, and waits for the load to end
        public void Load(string path)
        {
            Get<TextBox>("textBakMdf").Text = path;
            WaitIdle();
        }

        public void Select(int index)
        {
            Get<ComboBox>("ddSOSDB").SelectedIndex = index;
            WaitIdle();
        }

        public void Migrate()
        {
            Get<Button>("bMigrate").PerformClick();
            WaitIdle();
        }

        //clicks Browse and cancels the file dialog it opens
        public void BrowseAndCancel()
        {
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form);
                if (dialog != null)
                {
                    timer.Stop();
                    dialog.Close();
                }
            };
            timer.Start();
            Get<Button>("bBrowse").PerformClick();
            timer.Dispose();
        }

        //the workers disable Browse while they run and enable it when they end
        public void WaitIdle()
        {
            DateTime end = DateTime.Now.AddSeconds(90);
            do
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            while (!Get<Button>("bBrowse").Enabled && DateTime.Now < end);
            Xunit.Assert.Null(changedOffFormThread);
        }

        public void Dispose()
        {
            Form?.Dispose();
            server?.Dispose();
            SqlConnection.ClearAllPools();
            Directory.Delete(Root, true);
        }
    }
}
