/*
 * Lazily builds one blob client from the account provider and, through it, the report, document
 * and common containers. Each one is cached in a field, so later calls reuse it. Every container
 * getter goes through CreateBlobContainer, which calls GetCloudBlobClient, so the first container
 * request also opens the storage account.
 */
namespace DevExpress.XtraReports.Web.Azure.WebDocumentViewer.Native {
	using Microsoft.WindowsAzure.Storage.Blob;

	/// <summary>
	/// Hands out one blob client per instance. Each container is created the first time storage
	/// lacks it and is fetched once per instance.
	/// </summary>
	public class AzureBlobStorageService : IAzureBlobStorageService {
		readonly IAzureStorageAccountProvider storageAccountProvider;
		CloudBlobClient blobClient;
		CloudBlobContainer reportBlobContainer;
		CloudBlobContainer documentBlobContainer;
		CloudBlobContainer commonBlobContainer;

		public AzureBlobStorageService(IAzureStorageAccountProvider storageAccountProvider) {
			this.storageAccountProvider = storageAccountProvider;
		}

		public CloudBlobClient GetCloudBlobClient() {
			if(blobClient == null) {
				blobClient = storageAccountProvider.GetStorageAccount().CreateCloudBlobClient();
			}
			return blobClient;
		}

		public CloudBlobContainer GetReportBlobContainer() {
			if(reportBlobContainer == null) {
				reportBlobContainer = CreateBlobContainer("dxxrreports");
			}
			return reportBlobContainer;
		}

		public CloudBlobContainer GetDocumentBlobContainer() {
			if(documentBlobContainer == null) {
				documentBlobContainer = CreateBlobContainer("dxxrdocuments");
			}
			return documentBlobContainer;
		}

		public CloudBlobContainer GetCommonBlobContainer() {
			if(commonBlobContainer == null) {
				commonBlobContainer = CreateBlobContainer("dxxrcommon");
			}
			return commonBlobContainer;
		}

		CloudBlobContainer CreateBlobContainer(string name) {
			var container = GetCloudBlobClient().GetContainerReference(name);
			// CreateIfNotExists runs only on a container's first request in an instance, so this
			// instance does not recreate a container that is deleted later.
			container.CreateIfNotExists();
			return container;
		}
	}
}
