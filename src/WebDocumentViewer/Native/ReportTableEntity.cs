/*
 * Table row that links a report id to the report's URL and records when it was last accessed.
 */
namespace DevExpress.XtraReports.Web.Azure.WebDocumentViewer.Native {
	using System;
	using Microsoft.WindowsAzure.Storage.Table;

	public class ReportTableEntity : TableEntity {
		/// <summary>
		/// Fixed row key, so each report id, which is stored as the partition key, maps to exactly
		/// one row.
		/// </summary>
		public const string ReportTableEntityRowKey = "report";

		public ReportTableEntity() {
			LastAccessTime = DateTime.UtcNow;
		}

		public ReportTableEntity(string id) : this() {
			PartitionKey = id;
			RowKey = ReportTableEntityRowKey;
		}

		public string ReportUrl { get; set; }
		public DateTime LastAccessTime { get; set; }
		public string GetReportId() {
			return PartitionKey;
		}
	}
}
