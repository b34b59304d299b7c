/*
 * Supplies the Azure tables for documents and reports by fixed name, creating a table on first
 * request if it does not exist.
 */
namespace DevExpress.XtraReports.Web.Azure.WebDocumentViewer.Native {
	using DevExpress.XtraReports.Web.Azure.Native;
	using Microsoft.WindowsAzure.Storage.Table;

	public class AzureServiceTableProvider : AzureTableProviderBase, IAzureServiceTableProvider {
		public AzureServiceTableProvider(IAzureStorageAccountProvider storageAccountProvider) : base(storageAccountProvider) {}

		/// <summary>
		/// Exists makes a storage round trip on every call. The reference is taken before creation,
		/// but it is bound only to the name, so it stays valid afterwards.
		/// </summary>
		public virtual CloudTable GetDocumentTable() {
			var tableReference = CloudTableClient.GetTableReference("dxxrdocuments");
			if (!tableReference.Exists()) {
				CreateCloudTable("dxxrdocuments");
			}
			return tableReference;
		}

		public virtual CloudTable GetReportTable() {
			var tableReference = CloudTableClient.GetTableReference("dxxrreports");
			if (!tableReference.Exists()) {
				CreateCloudTable("dxxrreports");
			}
			return tableReference;
		}
	}
}
