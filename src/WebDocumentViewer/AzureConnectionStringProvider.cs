namespace DevExpress.XtraReports.Web.Azure.WebDocumentViewer {
    /// <summary>
    /// Holds the Azure connection strings, which are set only through the constructors.
    /// </summary>
    public class AzureConnectionStringProvider {
        public string ServiceBusConnectionString { get; private set; }
        public string CloudStorageConnectionString { get; private set; }

        /// <summary>
        /// Leaves ServiceBusConnectionString null, so only cloud storage is configured.
        /// </summary>
        public AzureConnectionStringProvider(string cloudStorageConnectionString) : this(cloudStorageConnectionString, null) { }
        public AzureConnectionStringProvider(string cloudStorageConnectionString, string serviceBusConnectionString) {
            this.ServiceBusConnectionString = serviceBusConnectionString;
            this.CloudStorageConnectionString = cloudStorageConnectionString;
        }
    }
}
