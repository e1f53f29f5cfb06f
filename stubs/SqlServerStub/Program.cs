// The program of the SQL Server stand-in and of the installed-product stand-in, for this
// project's tests and start; it is neither SQL Server nor the product.
//   SqlServerStub.exe serve <data folder> <instance> <sa password> [<instance> <sa password> ...]
//   SqlServerStub.exe install <instance> <sa password> <database> <display name> <install folder> <db_version>
//   SqlServerStub.exe write <file .bak or .mdf> <db_version> [old]
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace SqlServerStub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            switch (args[0])
            {
                case "serve":
                    Serve(args[1], args.Skip(2).ToArray());
                    Console.WriteLine("SQL Server stand-in ready");
                    Thread.Sleep(Timeout.Infinite);
                    break;
                case "install":
                    Product.Install(args[1], args[2], args[3], args[4], args[5], args[6]);
                    break;
                case "write":
                    Product.Write(args[1], args[2], args.Length > 3 && args[3] == "old");
                    break;
            }
        }

        //serves the named instances, each with its databases in a folder of its own under dataDir,
        //and registers them under Instance Names as SQL Server's setup does
        public static Server Serve(string dataDir, params string[] namesAndPasswords)
        {
            var instances = Enumerable.Range(0, namesAndPasswords.Length / 2).Select(i => new Instance
            {
                Name = namesAndPasswords[2 * i],
                Password = namesAndPasswords[2 * i + 1],
                Engine = new Engine(Path.Combine(dataDir, namesAndPasswords[2 * i]))
            }).ToList();
            var server = new Server(instances);
            using (RegistryKey names = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server\Instance Names\SQL"))
            {
                foreach (Instance instance in instances)
                {
                    names.SetValue(instance.Name, "MSSQL10_50." + instance.Name);
                }
            }
            return server;
        }
    }
}
