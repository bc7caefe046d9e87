// Stand-in for the GSql client runtime, with only the members that OracleGsqlClient calls. It
// opens the native ADO.NET provider named in the connection string builder and hands commands on
// to it. Translating GSql's own dialect (TranslateMode TRANSLATE) is the product's own work and is
// not rebuilt: command text passes on as it is.
namespace VALRELIO.Runtime.GSql.Client
{
    using VALRELIO.Runtime.GSql.Client.ADO;

    public enum NativeDb
    {
        Oracle
    }

    public class GSqlProviderFactory
    {
        private GSqlProviderFactory()
        {
        }

        public static GSqlProviderFactory GetDefaultProviderFactory(NativeDb nativeDb)
        {
            return new GSqlProviderFactory();
        }

        public GSqlConnection CreateConnection()
        {
            return new GSqlConnection();
        }
    }

    public class GSqlConnectionStringBuilder
    {
        public string TranslateMode { get; set; }

        public string NativeConnectionString { get; set; }

        /// <summary>
        /// The invariant name of the ADO.NET provider, as DbProviderFactories knows it.
        /// </summary>
        public string NativeProvider { get; set; }

        public string NativeDBType { get; set; }
    }
}
