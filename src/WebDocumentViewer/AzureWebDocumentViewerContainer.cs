/*
 * Replaces the web document viewer's default services with Azure-backed ones in its default
 * container. Both overloads first register the connection strings as a singleton and then register
 * the storage-related services. Only the overload that takes a Service Bus connection string also
 * registers the Service Bus based item provider, communication service and document management
 * service. The registrations mix singleton and non-singleton forms.
 */
namespace DevExpress.XtraReports.Web.Azure.WebDocumentViewer {
	using XtraReports.Web.WebDocumentViewer;

	public static class AzureWebDocumentViewerContainer {
		public static void UseAzureEnvironment(string cloudStorageConnectionString, string serviceBusConnectionString) {
			var connectionStringProvider = new AzureConnectionStringProvider(cloudStorageConnectionString, serviceBusConnectionString);
			DefaultWebDocumentViewerContainer.RegisterSingleton(connectionStringProvider);
			RegisterAzureServices();
			// Runs after the storage services are registered, so these entries are added on top of
			// them.
			RegisterServiceBusCompatibleAzureServices();
		}
		/// <summary>
		/// Storage-only setup: no Service Bus services are registered, so document management stays
		/// with whatever the container already holds.
		/// </summary>
		public static void UseAzureEnvironment(string cloudStorageConnectionString) {
			var connectionStringProvider = new AzureConnectionStringProvider(cloudStorageConnectionString);
			DefaultWebDocumentViewerContainer.RegisterSingleton(connectionStringProvider);
			RegisterAzureServices();
		}
		static void RegisterAzureServices() {
			DefaultWebDocumentViewerContainer.RegisterSingleton<IDocumentPersistentStorage, XtraReports.Web.WebDocumentViewer.Native.AzureDocumentPersistentStorage>();
			DefaultWebDocumentViewerContainer.RegisterSingleton<XtraReports.Web.WebDocumentViewer.Native.Services.IReportStorage, XtraReports.Web.Azure.WebDocumentViewer.Native.AzureReportStorage>();
			// These services use Register rather than RegisterSingleton, unlike the persistent and
			// report storages above.
			DefaultWebDocumentViewerContainer.Register<IAzureBlobStorageService, XtraReports.Web.Azure.WebDocumentViewer.Native.AzureBlobStorageService>();
			DefaultWebDocumentViewerContainer.Register<XtraReports.Web.Azure.WebDocumentViewer.Native.IAzureEntityStorageManager, XtraReports.Web.Azure.WebDocumentViewer.Native.AzureEntityStorageManager>();
			DefaultWebDocumentViewerContainer.Register<IAzureFileStorageManager, XtraReports.Web.Azure.WebDocumentViewer.Native.AzureFileStorageManager>();
			DefaultWebDocumentViewerContainer.Register<IAzureServiceTableProvider, XtraReports.Web.Azure.WebDocumentViewer.Native.AzureServiceTableProvider>();
			DefaultWebDocumentViewerContainer.Register<IAzureStorageAccountProvider, AzureStorageAccountProvider>();
			// The table client interface is mapped to the shared base table provider class.
			DefaultWebDocumentViewerContainer.Register<IAzureTableClientProvider, XtraReports.Web.Azure.Native.AzureTableProviderBase>();
			// Cleaner settings are registered as a ready-made instance built by CreateDefault, not
			// as a type.
			DefaultWebDocumentViewerContainer.RegisterSingleton<CacheCleanerSettings>(AzureCacheCleanerSettings.CreateDefault());
		}
		static void RegisterServiceBusCompatibleAzureServices() {
			DefaultWebDocumentViewerContainer.RegisterSingleton<IServiceBusItemsProvider, XtraReports.Web.Azure.WebDocumentViewer.Native.ServiceBusItemsProvider>();
			DefaultWebDocumentViewerContainer.RegisterSingleton<XtraReports.Web.Azure.WebDocumentViewer.Native.IAzureCommunicationService, XtraReports.Web.Azure.WebDocumentViewer.Native.AzureCommunicationService>();
			DefaultWebDocumentViewerContainer.RegisterSingleton<XtraReports.Web.WebDocumentViewer.Native.Services.IDocumentManagementService, XtraReports.Web.Azure.WebDocumentViewer.Native.AzureDocumentManagementService>();
		}
	}
}
