// Stand-in for the host's renderer: the documents that this server renders, held in memory and
// filled by the host as it renders them.
namespace DevExpress.XtraReports.Web.WebDocumentViewer.Native.Services {
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using DevExpress.XtraReports.Web.WebDocumentViewer.Native.DataContracts;

    public class RenderedDocument {
        public readonly List<byte[]> Pages = new List<byte[]>();
        public readonly List<string> BrickMaps = new List<string>();
        public readonly ConcurrentDictionary<string, string> ExportStatuses = new ConcurrentDictionary<string, string>();
        public DocumentMetadata BuildStatus = new DocumentMetadata();
        public volatile bool BuildStopped;
    }

    public class RenderedDocumentManagementService : IDocumentManagementService {
        readonly ConcurrentDictionary<string, RenderedDocument> documents = new ConcurrentDictionary<string, RenderedDocument>();

        public RenderedDocument StartRendering(string documentId) {
            return documents.GetOrAdd(documentId, x => new RenderedDocument());
        }

        public bool IsRendering(string documentId) {
            return documents.ContainsKey(documentId);
        }

        public byte[] GetPage(string documentId, int pageIndex) {
            return GetDocument(documentId).Pages[pageIndex];
        }

        public string GetBrickMap(string documentId, int pageIndex) {
            return GetDocument(documentId).BrickMaps[pageIndex];
        }

        public DocumentMetadata GetBuildStatus(string documentId) {
            return GetDocument(documentId).BuildStatus;
        }

        public string GetExportStatus(string documentId, string exportId) {
            string status;
            if(!GetDocument(documentId).ExportStatuses.TryGetValue(exportId, out status)) {
                throw new ArgumentException(string.Format("There is no export with id: '{0}'", exportId));
            }
            return status;
        }

        public void StopBuild(string documentId) {
            GetDocument(documentId).BuildStopped = true;
        }

        public void Release(string documentId) {
            RenderedDocument document;
            documents.TryRemove(documentId, out document);
        }

        RenderedDocument GetDocument(string documentId) {
            RenderedDocument document;
            if(!documents.TryGetValue(documentId, out document)) {
                throw new ArgumentException(string.Format("There is no document with id: '{0}'", documentId));
            }
            return document;
        }
    }
}
