/*
 * Helper that turns an exception into a non-empty fault message.
 */
namespace DevExpress.XtraReports.Web.Azure.WebDocumentViewer.Native {
	using System;

	public static class Methods {
		public static string GetFaultMessage(Exception exception) {
			return string.IsNullOrEmpty(exception.Message) ? "Internal Server Error" : exception.Message;
		}
	}
}
