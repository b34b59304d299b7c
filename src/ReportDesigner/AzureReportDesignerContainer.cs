/*
 * Switches the report designer to Azure storage. It first applies the document viewer's Azure
 * setup with the same connection string. It then registers singletons in the query builder
 * container for the secure data table provider, the table client provider and the
 * ISecureDataConverter.
 */
using DevExpress.XtraReports.Web.Azure.Native;
using DevExpress.XtraReports.Web.Azure.WebDocumentViewer;
using DevExpress.XtraReports.Web.ClientControls;
using DevExpress.XtraReports.Web.QueryBuilder;

namespace DevExpress.XtraReports.Web.Azure.ReportDesigner {
    public static class AzureReportDesignerContainer {
        public static void UseAzureEnvironment(string cloudStorageConnectionString) {
            AzureWebDocumentViewerContainer.UseAzureEnvironment(cloudStorageConnectionString);
            DefaultQueryBuilderContainer.RegisterSingleton<IAzureSecureDataTableProvider, AzureSecureDataTableProvider>();
            // IAzureTableClientProvider maps to the base class itself, which keeps its own cached
            // client and storage account.
            DefaultQueryBuilderContainer.RegisterSingleton<IAzureTableClientProvider, AzureTableProviderBase>();
            DefaultQueryBuilderContainer.RegisterSingleton<ISecureDataConverter, AzureSecureDataStorage>();
        }
    }
}
