// Stand-in for the GSql client runtime: the connection and the command over the native provider.
// Command text passes on untranslated.
using System;
using System.Data;
using VALRELIO.Runtime.GSql.Client;
using System.Data.Common;

namespace VALRELIO.Runtime.GSql.Client.ADO
{
    public class GSqlConnection : IDisposable
    {
        internal DbConnection NativeConnection { get; private set; }

        public GSqlConnectionStringBuilder ConnectionStringBuilder { get; set; }

        public ConnectionState State
        {
            get { return NativeConnection == null ? ConnectionState.Closed : NativeConnection.State; }
        }

        /// <summary>
        /// Makes the native connection through DbProviderFactories on first use, then opens it.
        /// </summary>
        public void Open()
        {
            if (NativeConnection == null)
            {
                var connection = DbProviderFactories.GetFactory(ConnectionStringBuilder.NativeProvider).CreateConnection();
                connection.ConnectionString = ConnectionStringBuilder.NativeConnectionString;
                NativeConnection = connection;
            }
            NativeConnection.Open();
        }

        public void Close()
        {
            if (NativeConnection != null)
            {
                NativeConnection.Close();
            }
        }

        public void Dispose()
        {
            if (NativeConnection != null)
            {
                NativeConnection.Dispose();
                NativeConnection = null;
            }
        }
    }

    public class GSqlCommand
    {
        public GSqlConnection Connection { get; set; }

        public CommandType CommandType { get; set; }

        public string CommandText { get; set; }

        public object ExecuteScalar()
        {
            using (var command = Connection.NativeConnection.CreateCommand())
            {
                command.CommandType = CommandType;
                command.CommandText = CommandText;
                return command.ExecuteScalar();
            }
        }
    }
}
