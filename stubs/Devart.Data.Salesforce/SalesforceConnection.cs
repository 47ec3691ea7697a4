// Stands in for Devart.Data.Salesforce's connection and the Salesforce service it signs in to: the Host names a
// SQLite database file <Host>.db in the folder the environment variable SALESFORCE_STUB_DATA names; the file holds
// the org's objects, the driver's system tables (SYS_TABLES, SYS_TABLE_CONSTRAINTS, SYS_REFERENTIAL_CONSTRAINTS)
// and the users allowed to sign in (SYS_USERS: USER_ID, PASSWORD, SECURITY_TOKEN). SQL runs on SQLite.
using System;
using System.IO;
using Mono.Data.Sqlite;

namespace Devart.Data.Salesforce
{
    public class SalesforceConnection : IDisposable
    {
        public const string DataFolderVariable = "SALESFORCE_STUB_DATA";

        private readonly SalesforceConnectionStringBuilder settings;
        internal SqliteConnection Sqlite;

        public SalesforceConnection(string connectionString)
        {
            settings = new SalesforceConnectionStringBuilder { ConnectionString = connectionString };
        }

        public void Open()
        {
            var file = Path.Combine(Environment.GetEnvironmentVariable(DataFolderVariable) ?? ".", settings.Host + ".db");
            if (!File.Exists(file))
            {
                throw new SalesforceException($"Host '{settings.Host}' not found.");
            }
            Sqlite = new SqliteConnection($"Data Source={file};Read Only=True");
            Sqlite.Open();
            using (var command = new SqliteCommand(
                "SELECT COUNT(*) FROM SYS_USERS WHERE USER_ID = @user AND PASSWORD = @password AND SECURITY_TOKEN = @token", Sqlite))
            {
                command.Parameters.AddWithValue("@user", settings.UserId);
                command.Parameters.AddWithValue("@password", settings.Password);
                command.Parameters.AddWithValue("@token", settings.SecurityToken);
                if (Convert.ToInt64(command.ExecuteScalar()) == 0)
                {
                    Close();
                    throw new SalesforceException("INVALID_LOGIN: Invalid username, password, security token; or user locked out.");
                }
            }
        }

        public SalesforceCommand CreateCommand() => new SalesforceCommand(Sqlite.CreateCommand());

        public void Close() => Sqlite?.Close();

        public void Dispose() => Sqlite?.Dispose();
    }
}
