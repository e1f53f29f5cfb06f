// A stand-in for SQL Server's osql command-line tool, for this project's tests and start; it is
// not osql. It takes -S server\instance -U user -P password [-r] -i file, runs the file's batches
// (split at lines reading GO) against that instance of the SQL Server stand-in through SqlClient,
// and writes the server's error messages to standard output, or with -r to standard error.
using System;
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;

namespace osql
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string server = "", user = "", password = "", input = "";
            bool redirect = false;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "-S": server = args[++i]; break;
                    case "-U": user = args[++i]; break;
                    case "-P": password = args[++i]; break;
                    case "-i": input = args[++i]; break;
                    case "-r": redirect = true; break;
                }
            }
            TextWriter errors = redirect ? Console.Error : Console.Out;
            // Under Mono the unquoted backslash of (local)\INSTANCE arrives eaten, so the instance
            // is whatever follows the server part.
            string instance = Regex.Replace(server, @"^(\(local\)|localhost|\.)\\?", "");
            try
            {
                string[] batches = Regex.Split(File.ReadAllText(input.Replace('\\', '/')), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                using (var conn = new SqlConnection("server=localhost\\" + instance + ";uid=" + user + ";pwd=" + password))
                {
                    conn.Open();
                    foreach (string batch in batches)
                    {
                        if (batch.Trim() == "")
                        {
                            continue;
                        }
                        try
                        {
                            new SqlCommand(batch, conn).ExecuteNonQuery();
                        }
                        catch (SqlException ex)
                        {
                            foreach (SqlError error in ex.Errors)
                            {
                                errors.WriteLine("Msg " + error.Number + ", Level " + error.Class + ", State " + error.State + ", Server " + server + ", Line " + error.LineNumber + "\n" + error.Message);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                errors.WriteLine(ex.Message);
                return 1;
            }
            return 0;
        }
    }
}
