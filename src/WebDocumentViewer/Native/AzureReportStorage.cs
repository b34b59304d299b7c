/*
 * Adapts the viewer's report storage interface to the Azure entity storage manager, forwarding
 * each operation by report id.
 */
namespace DevExpress.XtraReports.Web.Azure.WebDocumentViewer.Native {
	using System;
	using System.Linq;
	using DevExpress.XtraReports.Web.WebDocumentViewer.Native;
	using DevExpress.XtraReports.Web.WebDocumentViewer.Native.Services;

	public class AzureReportStorage : IReportStorage {
		readonly IAzureEntityStorageManager entityStorageManager;
		public AzureReportStorage(IAzureEntityStorageManager entityStorageManager) {
			this.entityStorageManager = entityStorageManager;
		}
		public void Clear(TimeSpan timeToLive) {
			// ClearReports is lazy: the rows are deleted only as its result is enumerated.
			entityStorageManager.ClearReports(timeToLive).ToList();
		}
		public ReportInfo Get(string id) {
			return entityStorageManager.LoadReport(id);
		}
		/// <summary>
		/// Removal goes through TryRemoveReport, and any result it returns is discarded.
		/// </summary>
		public void Release(string id) {
			entityStorageManager.TryRemoveReport(id);
		}
		public void Save(string id, ReportInfo report) {
			entityStorageManager.SaveReport(id, report);
		}
		public bool UpdateTimeStamp(string id) {
			return true;
		}
	}
}
