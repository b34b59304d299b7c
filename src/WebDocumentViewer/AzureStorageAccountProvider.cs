/*
 * Turns the configured cloud storage connection string into a CloudStorageAccount once, at
 * construction, and hands out that same account on every call.
 */
namespace DevExpress.XtraReports.Web.Azure.WebDocumentViewer {
	using System;
	using DevExpress.Utils;
	using Microsoft.WindowsAzure.Storage;

	public class AzureStorageAccountProvider : IAzureStorageAccountProvider {
		readonly CloudStorageAccount storageAccount;

		public AzureStorageAccountProvider(AzureConnectionStringProvider connectionStringProvider) {
			Guard.ArgumentNotNull(connectionStringProvider, "connectionStringProvider");
			Guard.ArgumentIsNotNullOrEmpty(connectionStringProvider.CloudStorageConnectionString, "CloudStorageConnectionString");
			CloudStorageAccount account;
			// TryParse keeps a malformed string from escaping as a parser exception; it is
			// reported as an ArgumentException with a fixed message instead.
			if (!CloudStorageAccount.TryParse(connectionStringProvider.CloudStorageConnectionString, out account))
				throw new ArgumentException("Could not parse connection string of the cloud storage account");
			this.storageAccount = account;
		}

		public CloudStorageAccount GetStorageAccount() {
			return storageAccount;
		}
	}
}
