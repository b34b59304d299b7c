/*
 * Interface that gives access to the Azure blob client and the report, document and shared blob
 * containers.
 */
namespace DevExpress.XtraReports.Web.Azure.WebDocumentViewer {
	using Microsoft.WindowsAzure.Storage.Blob;

	public interface IAzureBlobStorageService {
		CloudBlobContainer GetReportBlobContainer();
		CloudBlobContainer GetDocumentBlobContainer();
		CloudBlobContainer GetCommonBlobContainer();
		CloudBlobClient GetCloudBlobClient();
	}
}
