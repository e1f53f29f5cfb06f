// A stand-in for the database engine of a SQL Server instance, for this project's tests and start;
// it is not SQL Server. Each database is one SQLite file (Mono.Data.Sqlite) with a log file beside
// it, and the instance keeps its catalog of databases and logins in a master database of its own.
// It does the real work of the statements the tool and its scripts send; any other statement is
// answered with an error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStub
{
    public class Engine
    {
        // A value in a statement: a quoted string or an @parameter.
        private const string V = @"(N?'[^']*'|@\w+)";
        private const string Name = @"\[?(\w+)\]?";
        private readonly string master;
        private readonly object gate = new object();
        private readonly List<KeyValuePair<Regex, Func<Session, Match, Dictionary<string, string>, Result>>> statements = new List<KeyValuePair<Regex, Func<Session, Match, Dictionary<string, string>, Result>>>();

        public Engine(string dataDir)
        {
            Directory.CreateDirectory(dataDir);
            master = Path.Combine(dataDir, "master.mdf");
            if (!File.Exists(master))
            {
                CreateDatabaseFile(master, "master", "mastlog");
                File.WriteAllText(Path.Combine(dataDir, "mastlog.ldf"), "");
                Run(master, "CREATE TABLE databases (name TEXT COLLATE NOCASE PRIMARY KEY, physical_name TEXT, log_name TEXT); CREATE TABLE syslogins (name TEXT COLLATE NOCASE PRIMARY KEY, password TEXT, dbname TEXT, enabled INTEGER); INSERT INTO databases VALUES ('master', @f, @l)",
                    new Dictionary<string, string> { { "@f", master }, { "@l", Path.Combine(dataDir, "mastlog.ldf") } });
            }
            Add(@"use\s+" + Name, Use);
            // Only WITH MOVE is read here: other options are ignored and an existing database is
            // always overwritten, while SQL Server can refuse that without REPLACE.
            Add(@"restore\s+database\s+" + Name + @"\s+from\s+disk\s*=\s*" + V + @"(?:\s+with\s+(.*))?", Restore);
            Add(@"backup\s+database\s+" + Name + @"\s+to\s+disk\s*=\s*" + V + @"(?:\s+with\s+.*)?", Backup);
            // sp_attach_db here takes exactly one data file and one log file, as named arguments
            // in this order, while SQL Server's accepts up to 16 @filename arguments.
            Add(@"(?:exec(?:ute)?\s+)?sp_attach_db\s+@dbname\s*=\s*" + V + @"\s*,\s*@filename1\s*=\s*" + V + @"\s*,\s*@filename2\s*=\s*" + V, Attach);
            Add(@"(?:exec(?:ute)?\s+)?sp_attach_single_file_db\s+@dbname\s*=\s*" + V + @"\s*,\s*@physname\s*=\s*" + V, Attach);
            Add(@"drop\s+database\s+" + Name, Drop);
            // Only IF EXISTS (SELECT ...) followed by one statement is handled; an ELSE or a
            // BEGIN...END block goes to Execute as part of that statement and fails there.
            Add(@"if\s+exists\s*\((select\s.*?)\)\s*(.+)", IfExists);
            Add(@"(?:exec(?:ute)?\s+)?(?:master\.dbo\.)?sp_droplogin\s+(?:@loginame\s*=\s*)?" + V, DropLogin);
            // Only DEFAULT_DATABASE is read from the options after the password; the rest,
            // CHECK_POLICY for instance, are ignored by this stub.
            Add(@"create\s+login\s+" + Name + @"\s+with\s+password\s*=\s*" + V + @"(.*)", CreateLogin);
            Add(@"alter\s+login\s+" + Name + @"\s+(enable|disable)", AlterLogin);
            // SQL Server refuses to drop a schema that still holds objects; this stub only takes
            // the name out of its schemas table.
            Add(@"drop\s+schema\s+" + Name, DropSchema);
            // SQL Server refuses to drop a user who owns a schema; this stub does not check
            // ownership before deleting the user.
            Add(@"drop\s+user\s+" + Name, DropUser);
            Add(@"create\s+user\s+" + Name + @"\s+for\s+login\s+" + Name + @"(?:\s+with\s+default_schema\s*=\s*" + Name + ")?", CreateUser);
            // The role is never checked, so a role name that does not exist still gets the member,
            // while SQL Server rejects it.
            Add(@"(?:exec(?:ute)?\s+)?sp_addrolemember\s+" + V + @"\s*,\s*" + V, AddRoleMember);
            // Only the Update_One action is handled; Auto_Fix and Report match no pattern and fail
            // with error 102 here.
            Add(@"(?:exec(?:ute)?\s+)?sp_change_users_login\s+N?'update_one'\s*,\s*" + V + @"\s*,\s*" + V, ChangeUsersLogin);
            // Statements reach SQLite in its own dialect after the rewriting in Query, so
            // T-SQL-only syntax such as TOP fails with error 50000 instead of running.
            Add(@"(?:select|insert|update|delete)\s.*", Query);
        }

        private void Add(string pattern, Func<Session, Match, Dictionary<string, string>, Result> handler)
        {
            statements.Add(new KeyValuePair<Regex, Func<Session, Match, Dictionary<string, string>, Result>>(new Regex("^" + pattern + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline), handler));
        }

        public Result Execute(Session session, string sql, Dictionary<string, string> parameters)
        {
            // Unlike SQL Server, a batch is not split into statements: the whole text, less
            // surrounding blanks and trailing semicolons, must match a single pattern below.
            sql = sql.Trim().TrimEnd(';').Trim();
            lock (gate)
            {
                foreach (var statement in statements)
                {
                    Match m = statement.Key.Match(sql);
                    if (m.Success)
                    {
                        try
                        {
                            return statement.Value(session, m, parameters);
                        }
                        catch (SqliteException ex)
                        {
                            // SQLite's own errors reach the client as number 50000, severity 16,
                            // with SQLite's wording, where SQL Server would give its own error
                            // numbers and messages.
                            throw new SqlServerError(50000, 16, ex.Message.Replace("\r\n", " ").Replace('\n', ' '));
                        }
                    }
                }
            }
            // Any statement no pattern matches, CREATE TABLE or a BEGIN...END block for instance,
            // fails here with error 102, though SQL Server would run it.
            throw new SqlServerError(102, 15, "Incorrect syntax near '" + sql.Split(' ', '\n')[0] + "'. The SQL Server stand-in does not handle this statement.");
        }

        //creates an empty database file holding the logical names of its data and log files and the tables of its users
        public static void CreateDatabaseFile(string file, string dataName, string logName)
        {
            Run(file, "CREATE TABLE database_files (name TEXT COLLATE NOCASE, type_desc TEXT); CREATE TABLE database_principals (name TEXT COLLATE NOCASE PRIMARY KEY, login_name TEXT COLLATE NOCASE, default_schema_name TEXT); CREATE TABLE database_role_members (role_name TEXT COLLATE NOCASE, member_name TEXT COLLATE NOCASE); CREATE TABLE schemas (name TEXT COLLATE NOCASE PRIMARY KEY); INSERT INTO database_files VALUES (@d, 'ROWS'), (@l, 'LOG')",
                new Dictionary<string, string> { { "@d", dataName }, { "@l", logName } });
        }

        //runs SQL on one database file, with other databases attached under their names, and returns what it reads
        public static Result Run(string file, string sql, Dictionary<string, string> parameters, Dictionary<string, string> attached = null)
        {
            using (var conn = new SqliteConnection("Data Source=" + file))
            {
                conn.Open();
                foreach (var db in attached ?? new Dictionary<string, string>())
                {
                    Run(conn, "ATTACH DATABASE @f AS [" + db.Key + "]", new Dictionary<string, string> { { "@f", db.Value } });
                }
                return Run(conn, sql, parameters);
            }
        }

        private static Result Run(SqliteConnection conn, string sql, Dictionary<string, string> parameters)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                foreach (var p in parameters)
                {
                    cmd.Parameters.AddWithValue(p.Key, (object)p.Value ?? DBNull.Value);
                }
                var result = new Result();
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.FieldCount > 0)
                    {
                        result.Columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                        while (reader.Read())
                        {
                            // A nchar(n) column reads back padded to n, as SQL Server's fixed-length strings do.
                            result.Rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i =>
                            {
                                if (reader.IsDBNull(i))
                                {
                                    return null;
                                }
                                Match fixedLength = Regex.Match(reader.GetDataTypeName(i) ?? "", @"^n?char\((\d+)\)$", RegexOptions.IgnoreCase);
                                string value = Convert.ToString(reader.GetValue(i));
                                return fixedLength.Success ? value.PadRight(int.Parse(fixedLength.Groups[1].Value)) : value;
                            }).ToArray());
                        }
                    }
                    reader.Close();
                    result.RowCount = result.Columns == null ? reader.RecordsAffected : result.Rows.Count;
                }
                return result;
            }
        }

        //the text of a quoted string or the value of an @parameter
        private static string Value(Group g, Dictionary<string, string> parameters)
        {
            if (g.Value.StartsWith("@"))
            {
                return parameters.ContainsKey(g.Value) ? parameters[g.Value] : null;
            }
            return g.Value.Substring(g.Value.IndexOf('\'') + 1).TrimEnd('\'');
        }

        //a file path given as a quoted string or an @parameter, with the tool's Windows separators
        //made ones this machine opens
        private static string LocalPath(Group g, Dictionary<string, string> parameters)
        {
            return (Value(g, parameters) ?? "").Replace('\\', '/');
        }

        //the catalog row of a database: its name as created, data file and log file; null when there is none
        private string[] Find(string name)
        {
            Result r = Run(master, "SELECT name, physical_name, log_name FROM databases WHERE name = @n", new Dictionary<string, string> { { "@n", name } });
            return r.Rows.FirstOrDefault();
        }

        private string[] FindOrFail(string name)
        {
            string[] db = Find(name);
            if (db == null)
            {
                throw new SqlServerError(911, 16, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
            }
            return db;
        }

        //runs SQL on the catalog, the values given as @p0, @p1, ...
        private Result Master(string sql, params string[] values)
        {
            return Run(master, sql, Enumerable.Range(0, values.Length).ToDictionary(i => "@p" + i, i => values[i]));
        }

        //runs SQL on the session's current database, the values given as @p0, @p1, ...
        private Result Current(Session session, string sql, params string[] values)
        {
            return Run(FindOrFail(session.Database)[1], sql, Enumerable.Range(0, values.Length).ToDictionary(i => "@p" + i, i => values[i]));
        }

        private Result Use(Session session, Match m, Dictionary<string, string> parameters)
        {
            session.Database = FindOrFail(m.Groups[1].Value)[0];
            return new Result();
        }

        //a database file must hold its logical file names, as SQL Server's data files do
        private static string[][] LogicalFiles(string file, int error, string message)
        {
            try
            {
                return Run(file, "SELECT name, type_desc FROM database_files", new Dictionary<string, string>()).Rows.ToArray();
            }
            catch (SqliteException)
            {
                throw new SqlServerError(error, 16, message);
            }
        }

        private static void CheckFolder(string file)
        {
            if (!Directory.Exists(Path.GetDirectoryName(file)))
            {
                throw new SqlServerError(5133, 16, "Directory lookup for the file \"" + file + "\" failed with the operating system error 3(The system cannot find the path specified.).");
            }
        }

        private Result Restore(Session session, Match m, Dictionary<string, string> parameters)
        {
            string name = m.Groups[1].Value;
            string bak = LocalPath(m.Groups[2], parameters);
            if (!File.Exists(bak))
            {
                throw new SqlServerError(3201, 16, "Cannot open backup device '" + bak + "'. Operating system error 2(The system cannot find the file specified.).");
            }
            string[][] files = LogicalFiles(bak, 3241, "The media family on device '" + bak + "' is incorrectly formed. SQL Server cannot process this media family.");
            string[] existing = Find(name);
            string data = existing == null ? null : existing[1];
            string log = existing == null ? null : existing[2];
            foreach (Match move in Regex.Matches(m.Groups[3].Value, @"move\s+" + V + @"\s+to\s+" + V, RegexOptions.IgnoreCase))
            {
                string logical = Value(move.Groups[1], parameters);
                string[] file = files.FirstOrDefault(f => string.Equals(f[0], logical, StringComparison.OrdinalIgnoreCase));
                if (file == null)
                {
                    throw new SqlServerError(3234, 16, "Logical file '" + logical + "' is not part of database '" + name + "'. Use RESTORE FILELISTONLY to list the logical file names.");
                }
                if (file[1] == "ROWS")
                {
                    data = LocalPath(move.Groups[2], parameters);
                }
                else
                {
                    log = LocalPath(move.Groups[2], parameters);
                }
            }
            if (data == null || log == null)
            {
                throw new SqlServerError(3234, 16, "The backup set holds files of database '" + name + "' that have no place here: use WITH MOVE to place them.");
            }
            CheckFolder(data);
            CheckFolder(log);
            if (existing != null)
            {
                Remove(existing);
                name = existing[0];
            }
            File.Copy(bak, data, true);
            File.WriteAllText(log, "");
            Master("INSERT INTO databases VALUES (@p0, @p1, @p2)", name, data, log);
            return new Result();
        }

        private Result Backup(Session session, Match m, Dictionary<string, string> parameters)
        {
            string[] db = FindOrFail(m.Groups[1].Value);
            string bak = LocalPath(m.Groups[2], parameters);
            if (!Directory.Exists(Path.GetDirectoryName(bak)))
            {
                throw new SqlServerError(3201, 16, "Cannot open backup device '" + bak + "'. Operating system error 3(The system cannot find the path specified.).");
            }
            // WITH INIT: the file holds only this backup.
            File.Copy(db[1], bak, true);
            return new Result();
        }

        //sp_attach_db with a data and a log file, or sp_attach_single_file_db, which makes a new log file
        private Result Attach(Session session, Match m, Dictionary<string, string> parameters)
        {
            string name = Value(m.Groups[1], parameters);
            string data = LocalPath(m.Groups[2], parameters);
            string log = m.Groups[3].Success ? LocalPath(m.Groups[3], parameters) : null;
            if (Find(name) != null)
            {
                throw new SqlServerError(1801, 16, "Database '" + name + "' already exists. Choose a different database name.");
            }
            foreach (string file in new[] { data, log ?? data })
            {
                if (!File.Exists(file))
                {
                    throw new SqlServerError(5120, 16, "Unable to open the physical file \"" + file + "\". Operating system error 2: \"2(The system cannot find the file specified.)\".");
                }
            }
            LogicalFiles(data, 5172, "The header for file '" + data + "' is not a valid database file header. The FILE SIZE property is incorrect.");
            if (log == null)
            {
                log = data.Substring(0, data.LastIndexOf('.')) + "_log.ldf";
                File.WriteAllText(log, "");
            }
            Master("INSERT INTO databases VALUES (@p0, @p1, @p2)", name, data, log);
            return new Result();
        }

        //the database leaves the catalog and its files are deleted
        private Result Drop(Session session, Match m, Dictionary<string, string> parameters)
        {
            string[] db = Find(m.Groups[1].Value);
            if (db == null || db[0] == "master")
            {
                throw new SqlServerError(3701, 11, "Cannot drop the database '" + m.Groups[1].Value + "', because it does not exist or you do not have permission.");
            }
            Remove(db);
            return new Result();
        }

        //takes a catalog row out of the catalog and deletes its data and log files
        private void Remove(string[] db)
        {
            Master("DELETE FROM databases WHERE name = @p0", db[0]);
            File.Delete(db[1]);
            File.Delete(db[2]);
        }

        private Result IfExists(Session session, Match m, Dictionary<string, string> parameters)
        {
            if (Query(session, m.Groups[1], parameters).Rows.Count > 0)
            {
                return Execute(session, m.Groups[2].Value, parameters);
            }
            return new Result();
        }

        private bool LoginExists(string login)
        {
            return Master("SELECT name FROM syslogins WHERE name = @p0", login).Rows.Count > 0;
        }

        private Result DropLogin(Session session, Match m, Dictionary<string, string> parameters)
        {
            string login = Value(m.Groups[1], parameters);
            if (Master("DELETE FROM syslogins WHERE name = @p0", login).RowCount == 0)
            {
                throw new SqlServerError(15007, 16, "'" + login + "' is not a valid login or you do not have permission.");
            }
            return new Result();
        }

        private Result CreateLogin(Session session, Match m, Dictionary<string, string> parameters)
        {
            string login = m.Groups[1].Value;
            if (LoginExists(login))
            {
                throw new SqlServerError(15025, 16, "The server principal '" + login + "' already exists.");
            }
            Match database = Regex.Match(m.Groups[3].Value, @"default_database\s*=\s*" + Name, RegexOptions.IgnoreCase);
            string dbname = database.Success ? FindOrFail(database.Groups[1].Value)[0] : "master";
            Master("INSERT INTO syslogins VALUES (@p0, @p1, @p2, 1)", login, Value(m.Groups[2], parameters), dbname);
            return new Result();
        }

        private Result AlterLogin(Session session, Match m, Dictionary<string, string> parameters)
        {
            string login = m.Groups[1].Value;
            if (Master("UPDATE syslogins SET enabled = @p1 WHERE name = @p0", login, m.Groups[2].Value.ToLower() == "enable" ? "1" : "0").RowCount == 0)
            {
                throw new SqlServerError(15151, 16, "Cannot alter the login '" + login + "', because it does not exist or you do not have permission.");
            }
            return new Result();
        }

        private Result DropSchema(Session session, Match m, Dictionary<string, string> parameters)
        {
            if (Current(session, "DELETE FROM schemas WHERE name = @p0", m.Groups[1].Value).RowCount == 0)
            {
                throw new SqlServerError(3701, 11, "Cannot drop the schema '" + m.Groups[1].Value + "', because it does not exist or you do not have permission.");
            }
            return new Result();
        }

        private Result DropUser(Session session, Match m, Dictionary<string, string> parameters)
        {
            string user = m.Groups[1].Value;
            if (Current(session, "DELETE FROM database_principals WHERE name = @p0", user).RowCount == 0)
            {
                throw new SqlServerError(15151, 16, "Cannot drop the user '" + user + "', because it does not exist or you do not have permission.");
            }
            Current(session, "DELETE FROM database_role_members WHERE member_name = @p0", user);
            return new Result();
        }

        private Result CreateUser(Session session, Match m, Dictionary<string, string> parameters)
        {
            string user = m.Groups[1].Value;
            string login = m.Groups[2].Value;
            if (!LoginExists(login))
            {
                throw new SqlServerError(15007, 16, "'" + login + "' is not a valid login or you do not have permission.");
            }
            if (Current(session, "SELECT name FROM database_principals WHERE name = @p0", user).Rows.Count > 0)
            {
                throw new SqlServerError(15023, 16, "User, group, or role '" + user + "' already exists in the current database.");
            }
            Current(session, "INSERT INTO database_principals VALUES (@p0, @p1, @p2)", user, login, m.Groups[3].Success ? m.Groups[3].Value : "dbo");
            return new Result();
        }

        private Result AddRoleMember(Session session, Match m, Dictionary<string, string> parameters)
        {
            string role = Value(m.Groups[1], parameters);
            string user = Value(m.Groups[2], parameters);
            if (Current(session, "SELECT name FROM database_principals WHERE name = @p0", user).Rows.Count == 0)
            {
                throw new SqlServerError(15410, 11, "User or role '" + user + "' does not exist in this database.");
            }
            Current(session, "INSERT INTO database_role_members SELECT @p0, @p1 WHERE NOT EXISTS (SELECT * FROM database_role_members WHERE role_name = @p0 AND member_name = @p1)", role, user);
            return new Result();
        }

        //maps a database user to the login of the instance that has the given name
        private Result ChangeUsersLogin(Session session, Match m, Dictionary<string, string> parameters)
        {
            string user = Value(m.Groups[1], parameters);
            string login = Value(m.Groups[2], parameters);
            if (!LoginExists(login))
            {
                throw new SqlServerError(15291, 16, "Terminating this procedure. The Login name '" + login + "' is absent or invalid.");
            }
            if (Current(session, "UPDATE database_principals SET login_name = @p1 WHERE name = @p0", user, login).RowCount == 0)
            {
                throw new SqlServerError(15291, 16, "Terminating this procedure. The User name '" + user + "' is absent or invalid.");
            }
            return new Result();
        }

        private Result Query(Session session, Match m, Dictionary<string, string> parameters)
        {
            return Query(session, m.Groups[0], parameters);
        }

        //a SELECT, INSERT, UPDATE or DELETE, run by SQLite on the current database; a name
        //db.schema.table or db..table reaches the named database, sys.databases the catalog and
        //the other sys views the tables of the current database
        private Result Query(Session session, Group statement, Dictionary<string, string> parameters)
        {
            string current = FindOrFail(session.Database)[1];
            var attached = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string sql = Regex.Replace(statement.Value, @"\bN'", "'");
            // sys.databases here reads the catalog table, whose only columns are name,
            // physical_name and log_name, unlike SQL Server's view.
            sql = Regex.Replace(sql, @"\bsys\.databases\b", "master.dbo.databases", RegexOptions.IgnoreCase);
            // Other sys views become this stub's tables of the same name, so
            // sys.database_principals has a login_name column and no sid, unlike SQL Server's.
            sql = Regex.Replace(sql, @"\bsys\.(\w+)", "$1", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"(\[\w+\]|\b\w+)\.(?:\[?dbo\]?)?\.(\[\w+\]|\w+\b)", t =>
            {
                string[] db = FindOrFail(t.Groups[1].Value.Trim('[', ']'));
                if (db[1] == current)
                {
                    return t.Groups[2].Value;
                }
                attached[db[0]] = db[1];
                return "[" + db[0] + "]." + t.Groups[2].Value;
            }, RegexOptions.IgnoreCase);
            return Run(current, sql, parameters, attached);
        }
    }
}
