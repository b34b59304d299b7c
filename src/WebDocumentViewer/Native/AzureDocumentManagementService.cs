/*
 * Turns each document-viewer call into a Service Bus message in the document's session, and on the
 * other side turns that message back into a call. The reading methods serialize their one argument
 * as JSON and wait for a typed reply. StopBuild is sent without waiting, and Release is broadcast
 * to every server. ProcessRequests is the receiving end: it maps each action name to a call on the
 * local renderer and hands both maps to the communication service's receive loop.
 */
namespace DevExpress.XtraReports.Web.Azure.WebDocumentViewer.Native {
	using System;
	using System.Collections.Generic;
	using DevExpress.XtraReports.Web.Native.ClientControls;
	using DevExpress.XtraReports.Web.WebDocumentViewer.Native.DataContracts;
	using DevExpress.XtraReports.Web.WebDocumentViewer.Native.Services;

	/// <summary>
	/// Reaches a document that another server renders: each request goes in the document's
	/// session, which only the rendering server processes.
	/// </summary>
	public class AzureDocumentManagementService : IDocumentManagementService {
		/// <summary>
		/// Both the wait for the reply session and the wait for the reply itself use this timeout,
		/// so one request can block for longer than 30 seconds in all.
		/// </summary>
		const int RequestTimeoutSeconds = 30;
		/// <summary>
		/// A message that is not received within a minute expires on the queue, so a request for a
		/// document that no server is rendering does not stay queued.
		/// </summary>
		static readonly TimeSpan MessageTimeToLive = TimeSpan.FromMinutes(1);
		readonly IAzureCommunicationService communicationService;

		public AzureDocumentManagementService(IAzureCommunicationService communicationService) {
			this.communicationService = communicationService;
		}

		public byte[] GetPage(string documentId, int pageIndex) {
			return Request<byte[]>(documentId, RequestActionName.GetPage, pageIndex);
		}

		public string GetBrickMap(string documentId, int pageIndex) {
			return Request<string>(documentId, RequestActionName.GetBrickMap, pageIndex);
		}

		public DocumentMetadata GetBuildStatus(string documentId) {
			// The receiving GetBuildStatus action ignores its arguments, so null is passed.
			return Request<DocumentMetadata>(documentId, RequestActionName.GetBuildStatus, null);
		}

		public string GetExportStatus(string documentId, string exportId) {
			return Request<string>(documentId, RequestActionName.GetExportStatus, exportId);
		}

		public void StopBuild(string documentId) {
			communicationService.Request(documentId, RequestActionName.StopBuild.ToString(), null, MessageTimeToLive);
		}

		public void Release(string documentId) {
			// Release is broadcast rather than queued, so every server's subscription receives it.
			communicationService.SendBroadcastMessage(documentId, RequestActionName.Release.ToString(), null, MessageTimeToLive);
		}

		/// <summary>
		/// The rendering server calls this while it renders a document: until stopPredicate is true,
		/// the requests for that document are answered from the renderer's own service.
		/// </summary>
		public void ProcessRequests(string documentId, IDocumentManagementService renderer, Func<bool> stopPredicate) {
			// Keys are the enum names as text, matching the ActionName property that Request sets
			// through ToString. StopBuild is given no return type, so no reply is sent for it.
			var sessionActions = new Dictionary<string, TypedAction> {
				{ RequestActionName.GetPage.ToString(), new TypedAction(args => renderer.GetPage(documentId, ActionHelper.Read<int>(args)), typeof(byte[])) },
				{ RequestActionName.GetBrickMap.ToString(), new TypedAction(args => renderer.GetBrickMap(documentId, ActionHelper.Read<int>(args)), typeof(string)) },
				{ RequestActionName.GetBuildStatus.ToString(), new TypedAction(args => renderer.GetBuildStatus(documentId), typeof(DocumentMetadata)) },
				{ RequestActionName.GetExportStatus.ToString(), new TypedAction(args => renderer.GetExportStatus(documentId, ActionHelper.Read<string>(args)), typeof(string)) },
				{ RequestActionName.StopBuild.ToString(), new TypedAction(args => { renderer.StopBuild(documentId); return null; }) }
			};
			var broadcastActions = new Dictionary<string, TypedAction> {
				{ RequestActionName.Release.ToString(), new TypedAction(args => { renderer.Release(documentId); return null; }) }
			};
			// Blocks the calling thread until stopPredicate returns true.
			communicationService.ProcessIncomingSessionRequests(documentId, stopPredicate, sessionActions, broadcastActions);
		}

		TContract Request<TContract>(string documentId, RequestActionName actionName, object args) where TContract : class {
			return communicationService.Request<TContract>(documentId, actionName.ToString(), JsonSerializer.Stringify(args), RequestTimeoutSeconds, MessageTimeToLive);
		}
	}
}
