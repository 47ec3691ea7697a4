// Stands in for Devart.Data.Salesforce's command and adapter: the SQL runs as it is on the connection's SQLite
// database, whose reader gives the schema table (names, ordinals, types, sizes, precision, scale) from the
// declared column types.
using System;
using System.Data;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace Devart.Data.Salesforce
{
    public class SalesforceCommand : IDisposable
    {
        private readonly SqliteCommand command;

        internal SalesforceCommand(SqliteCommand command)
        {
            this.command = command;
        }

        public string CommandText { get => command.CommandText; set => command.CommandText = value; }

        public void Prepare() => command.Prepare();

        public DbDataReader ExecuteReader() => command.ExecuteReader();

        public DbDataReader ExecuteReader(CommandBehavior behavior) => command.ExecuteReader(behavior);

        public void Dispose() => command.Dispose();
    }

    public class SalesforceDataAdapter : DbDataAdapter
    {
        public SalesforceDataAdapter(string selectCommandText, SalesforceConnection connection)
        {
            SelectCommand = new SqliteCommand(selectCommandText, connection.Sqlite);
        }
    }
}
