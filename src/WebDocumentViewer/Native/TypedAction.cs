/*
 * Pairs a string-taking function with the type it is expected to return.
 */
namespace DevExpress.XtraReports.Web.Azure.WebDocumentViewer.Native {
	using System;

	public class TypedAction {
		public Func<string, object> Action { get; private set; }
		public Type ReturnType { get; private set; }

		/// <summary>
		/// This overload leaves ReturnType null.
		/// </summary>
		public TypedAction(Func<string, object> func)
			: this(func, null) { }

		public TypedAction(Func<string, object> func, Type returnType) {
			Action = func;
			ReturnType = returnType;
		}
	}
}
