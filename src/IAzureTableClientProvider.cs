/*
 * Interface that exposes an Azure table client to other table-based services.
 */
namespace DevExpress.XtraReports.Web.Azure {
	using Microsoft.WindowsAzure.Storage.Table;

	public interface IAzureTableClientProvider {
		CloudTableClient CloudTableClient { get; }
	}
}
