using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using JalnoVel.ManagementConsole.DataSource;
using MySql.Data.MySqlClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalnoVelTests
{
    /// <summary>
    /// The jalnovel database, made once as the console's first-run dialog makes it, on the server
    /// that JALNOVEL_TEST_SERVER names (tests/run.sh starts a throwaway one).
    /// </summary>
    static class Db
    {
        public static readonly string Server = System.Environment.GetEnvironmentVariable("JALNOVEL_TEST_SERVER") ?? "Server=127.0.0.1;Port=3306;Uid=root;Pwd=";
        public static readonly string ConnectionString = Server + ";Database=jalnovel";
        private static readonly Lazy<MySqlDataSource> source = new Lazy<MySqlDataSource>(() =>
        {
            var dataSource = new MySqlDataSource();
            Execute(Server, "DROP DATABASE IF EXISTS jalnovel");
            dataSource.CreateDatabase("jalnovel", Server);
            dataSource.ConfigureDatabase("Database.sql", ConnectionString);
            return dataSource;
        });

        public static MySqlDataSource Source => source.Value;

        public static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 10);

        /// <summary>Runs one statement on the jalnovel database (made first if need be); values are @p0, @p1...</summary>
        public static object Scalar(string sql, params object[] values)
        {
            var made = Source;
            return Execute(ConnectionString, sql, values);
        }

        private static object Execute(string connectionString, string sql, params object[] values)
        {
            using (var connection = new MySqlConnection(connectionString))
            {
                var command = Command(sql, connection, values);
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        /// <summary>The first column of every row a query returns, as text.</summary>
        public static List<string> Rows(string sql, params object[] values)
        {
            var rows = new List<string>();
            using (var connection = new MySqlConnection(ConnectionString))
            {
                var command = Command(sql, connection, values);
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(reader.GetString(0));
                    }
                }
            }
            return rows;
        }

        private static MySqlCommand Command(string sql, MySqlConnection connection, object[] values)
        {
            var command = new MySqlCommand(sql, connection);
            for (int i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, values[i]);
            }
            return command;
        }

        public static int Count(string sql, params object[] values) => Convert.ToInt32(Scalar(sql, values));

        /// <summary>Waits up to 30 s for the condition to hold; says whether it did.</summary>
        public static bool Until(Func<bool> condition)
        {
            for (int i = 0; i < 300; i++)
            {
                if (condition())
                {
                    return true;
                }
                Thread.Sleep(100);
            }
            return condition();
        }

        /// <summary>Waits up to 30 s for a query's count to reach the given number; returns the count.</summary>
        public static int WaitFor(int expected, string sql, params object[] values)
        {
            Until(() => Count(sql, values) >= expected);
            return Count(sql, values);
        }

        public static int LastId(string table) => Count("SELECT MAX(`id" + table + "`) FROM `" + table.ToLower() + "`");

        public static string TempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Unique("jalnovel"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Renames a table away for 2.5 s: a database error that passes.</summary>
        public static void Outage(string table)
        {
            Scalar("RENAME TABLE `" + table + "` TO `" + table + "_away`");
            try
            {
                Thread.Sleep(2500);
            }
            finally
            {
                Scalar("RENAME TABLE `" + table + "_away` TO `" + table + "`");
            }
        }

        public static readonly string CoreTasks = typeof(JalnoVel.Core.Tasks.Workflow.Passthrough).Assembly.GetName().Name;
        public static readonly string CoreVersion = typeof(JalnoVel.Core.Tasks.Workflow.Passthrough).Assembly.GetName().Version.ToString();

        /// <summary>Registers a core task through the console and returns its id.</summary>
        public static int Task(string className, string taskProperties)
        {
            Source.CreateTask(CoreTasks, "JalnoVel.Core.Tasks." + className, CoreVersion, taskProperties, ConnectionString);
            return LastId("task");
        }

        /// <summary>Calls a service's OnStart as mono-service does.</summary>
        public static void Start(ServiceBase service, params string[] args)
        {
            typeof(ServiceBase).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, new object[] { args });
        }

        public static void Stop(ServiceBase service)
        {
            typeof(ServiceBase).GetMethod("OnStop", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, null);
        }
    }
}
