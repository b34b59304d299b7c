/*
 * Table row that holds one document's viewer state, including page count, drill-down and sorting
 * state, export and editing flags, and any fault message.
 */
namespace DevExpress.XtraReports.Web.Azure.WebDocumentViewer.Native {
	using System;
	using Microsoft.WindowsAzure.Storage.Table;

	public class DocumentTableEntity : TableEntity {
		public DocumentTableEntity() {
			// Starts at the current UTC time.
			LastAccessTime = DateTime.UtcNow;
		}
		/// <summary>
		/// The id is the partition key and the document state is the row key, so one document id
		/// can hold one row per state value.
		/// </summary>
		public DocumentTableEntity(string id, string documentState)
			: this() {
			PartitionKey = id;
			RowKey = documentState;
		}
		public string DrillDownKeys { get; set; }
		public string SortingState { get; set; }
		public bool CanPerformContinuousExport { get; set; }
		public bool HasEditingFields { get; set; }
		public int PageCount { get; set; }
		public DateTime LastAccessTime { get; set; }
		public string FaultMessage { get; set; }
	}
}
