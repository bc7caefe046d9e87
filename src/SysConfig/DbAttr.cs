namespace VALRELIO.Services.AccessGate.Common.SysConfig {
    /// <summary>
    /// The setters are internal, so only this assembly can fill in the connection values.
    /// </summary>
    public class DbAttr {
        /// <summary>
        /// DataSource
        /// </summary>
        public string DataSource { get; internal set; }

        /// <summary>
        /// InitialCatalog
        /// </summary>
        public string InitialCatalog { get; internal set; }

        /// <summary>
        /// UserId
        /// </summary>
        public string UserId { get; internal set; }

        /// <summary>
        /// Password
        /// </summary>
        public string Password { get; internal set; }

    }
}
