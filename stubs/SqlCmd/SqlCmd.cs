// Stand-in for the sqlcmd client of SQL Server: takes -S server\instance, -E or -U user -P password,
// and -i file, runs the file batch by batch (GO ends a batch, QUIT ends the run) through
// System.Data.SqlClient and writes every message that the server sends, errors too, to standard
// output.
using System;
using System.Data.SqlClient;
using System.IO;
using System.Text;

namespace SqlCmd
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var builder = new SqlConnectionStringBuilder { Pooling = false };
            string inputFile = null;
            for (int i = 0; i < args.Length; i++)
            {
                // Options other than -S, -E, -U, -P and -i are skipped without a word here,
                // whereas sqlcmd rejects an option that it does not know.
                switch (args[i])
                {
                    case "-S": builder.DataSource = args[++i]; break;
                    case "-E": builder.IntegratedSecurity = true; break;
                    case "-U": builder.UserID = args[++i]; break;
                    case "-P": builder.Password = args[++i]; break;
                    case "-i": inputFile = args[++i]; break;
                }
            }
            // Without -i this prints a usage line and returns 1, whereas sqlcmd would read
            // statements from the console.
            if (inputFile == null)
            {
                Console.WriteLine("Usage: SqlCmd.exe -S server\\instance (-E | -U user -P password) -i file");
                return 1;
            }

            using (var connection = new SqlConnection(builder.ConnectionString))
            {
                connection.FireInfoMessageEventOnUserErrors = true;
                connection.InfoMessage += (sender, e) =>
                {
                    foreach (SqlError error in e.Errors)
                        Write(error);
                };
                try
                {
                    connection.Open();
                }
                catch (SqlException ex)
                {
                    foreach (SqlError error in ex.Errors)
                        Write(error);
                    return 1;
                }

                var batch = new StringBuilder();
                foreach (var line in File.ReadAllLines(inputFile))
                {
                    var command = line.Trim();
                    if (command.Equals("QUIT", StringComparison.OrdinalIgnoreCase))
                        return 0;
                    if (!command.Equals("GO", StringComparison.OrdinalIgnoreCase))
                    {
                        batch.AppendLine(line);
                        continue;
                    }
                    Run(connection, batch.ToString());
                    batch.Clear();
                }
                Run(connection, batch.ToString());
            }
            return 0;
        }

        private static void Run(SqlConnection connection, string batch)
        {
            if (batch.Trim().Length == 0)
                return;
            // ExecuteNonQuery discards every result set, so rows of a SELECT are never printed
            // here, unlike sqlcmd, which prints them.
            using (var command = new SqlCommand(batch, connection) { CommandTimeout = 0 })
                command.ExecuteNonQuery();
        }

        private static void Write(SqlError error)
        {
            if (error.Class > 10)
                Console.WriteLine("Msg {0}, Level {1}, State {2}, Server {3}, Line {4}", error.Number, error.Class, error.State, error.Server, error.LineNumber);
            Console.WriteLine(error.Message);
        }
    }
}
