/*
 * Interface that supplies the Azure table used to hold protected strings.
 */
namespace DevExpress.XtraReports.Web.Azure {
	using Microsoft.WindowsAzure.Storage.Table;

	public interface IAzureSecureDataTableProvider {
		CloudTable GetSecureDataTable();
	}
}
