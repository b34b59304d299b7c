/*
 * Hands out the table named "dxxrservicestorage" and creates it in storage the first time it is
 * found missing, using the table client that the base class caches.
 */
using DevExpress.XtraReports.Web.Azure.WebDocumentViewer;
using Microsoft.WindowsAzure.Storage.Table;

namespace DevExpress.XtraReports.Web.Azure.Native {
    public class AzureSecureDataTableProvider : AzureTableProviderBase, IAzureSecureDataTableProvider {
        public AzureSecureDataTableProvider(IAzureStorageAccountProvider storageAccountProvider) : base(storageAccountProvider) { }

        public CloudTable GetSecureDataTable() {
            // The returned reference is this one; CreateCloudTable only ensures that the table
            // exists and fetches a separate reference to it.
            var table = CloudTableClient.GetTableReference("dxxrservicestorage");
            if(!table.Exists()) {
                CreateCloudTable("dxxrservicestorage");
            }
            return table;
        }
    }
}
