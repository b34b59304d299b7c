/*
 * Builds an Azure table client lazily. The first read of CloudTableClient asks the injected
 * provider for the storage account once, creates one client from it, and keeps both for the
 * provider's lifetime. Derived providers reuse that client through CloudTableClient and
 * CreateCloudTable.
 */
using DevExpress.XtraReports.Web.Azure.WebDocumentViewer;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;

namespace DevExpress.XtraReports.Web.Azure.Native {
    public class AzureTableProviderBase : IAzureTableClientProvider {
        readonly IAzureStorageAccountProvider storageAccountProvider;
        /// <summary>
        /// Null until CloudTableClient is first read; after that the same client is returned on
        /// every read.
        /// </summary>
        CloudTableClient tableClient;
        CloudStorageAccount storageAccount;

        public AzureTableProviderBase(IAzureStorageAccountProvider storageAccountProvider) {
            this.storageAccountProvider = storageAccountProvider;
        }

        /// <summary>
        /// Calls GetStorageAccount only on first use, so the constructor makes no storage calls.
        /// </summary>
        CloudStorageAccount StorageAccount {
            get {
                if(storageAccount == null) {
                    storageAccount = storageAccountProvider.GetStorageAccount();
                }

                return storageAccount;
            }
        }

        public CloudTableClient CloudTableClient {
            get {
                if(tableClient == null) {
                    tableClient = StorageAccount.CreateCloudTableClient();
                }

                return tableClient;
            }
        }

        /// <summary>
        /// CreateIfNotExists makes this safe to call when the table already exists.
        /// </summary>
        protected CloudTable CreateCloudTable(string name) {
            var table = CloudTableClient.GetTableReference(name);
            table.CreateIfNotExists();
            return table;
        }
    }
}
