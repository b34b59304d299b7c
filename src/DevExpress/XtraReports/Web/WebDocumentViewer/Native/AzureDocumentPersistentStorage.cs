/*
 * Keeps web document viewer documents in two Azure-backed stores that share one document id.
 * Metadata goes to the entity storage manager and page streams go to the file storage manager.
 * Reads go to whichever manager holds the data, while cleanup, release and access-time updates
 * touch both. Failures when deleting files are logged and not rethrown.
 */
namespace DevExpress.XtraReports.Web.WebDocumentViewer.Native {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.IO;
    using DevExpress.XtraReports.Web.Azure.WebDocumentViewer;
    using DevExpress.XtraReports.Web.Azure.WebDocumentViewer.Native;
    using DevExpress.XtraReports.Web.Native.ClientControls;
    using DevExpress.XtraReports.Web.Native.ClientControls.Services;
    using DevExpress.XtraReports.Web.WebDocumentViewer.Native.DataContracts;
    using DevExpress.XtraReports.Web.WebDocumentViewer.Native.Services;
    using DevExpress.XtraReports.Web.ClientControls;

    public class AzureDocumentPersistentStorage : IDocumentPersistentStorage {
        static LoggerService Logger { get { return DefaultLoggerService.LoggerInstance; } }

        const string DeleteDocumentFaultFormatMessage = "Could not delete a document with ID '{0}'.";

        readonly IAzureFileStorageManager fileStorageManager;
        readonly IAzureEntityStorageManager entityStorageManager;

        public AzureDocumentPersistentStorage(IAzureFileStorageManager fileStorageManager, IAzureEntityStorageManager entityStorageManager) {
            this.fileStorageManager = fileStorageManager;
            this.entityStorageManager = entityStorageManager;
        }

        public string CreateNew(Stream metadataStream) {
            // The "N" format gives 32 hex digits with no hyphens. The same id is the key in both
            // managers for the document's whole life.
            var id = Guid.NewGuid().ToString("N");
            var meta = DocumentStorage.MetaFromStream(id, metadataStream);
            entityStorageManager.SaveDocumentMetadata(id, meta);
            return id;
        }

        public void SetMetadata(string id, Stream metadataStream) {
            var meta = DocumentStorage.MetaFromStream(id, metadataStream);
            entityStorageManager.SaveDocumentMetadata(id, meta);
        }

        public bool TryGetMetadata(string id, Stream destination) {
            var meta = entityStorageManager.LoadDocumentMetadata(id);
            if(meta == null) return false;
            // Metadata is written to the caller's stream only when a record exists; a null lookup
            // leaves the destination untouched.
            ActionHelper.Write(meta, destination);
            return true;
        }

        public void SaveAllPages(string id, IEnumerable<Stream> data) {
            fileStorageManager.SaveAllPages(id, data);
        }

        public void SavePage(string id, int pageIndex, Stream pageData) {
            fileStorageManager.SavePage(id, pageIndex, pageData);
        }

        public bool TryGetAllPages(string id, IEnumerable<Stream> destinations) {
            // Each stream's position in the sequence is its page index. Select is lazy and All
            // stops at the first false, so after a missing page the later destinations are never
            // filled.
            return destinations.Select((dest, i) => TryGetPage(id, i, dest)).All(x => x);
        }

        public bool TryGetPage(string id, int pageIndex, Stream destination) {
            return fileStorageManager.TryGetPage(id, pageIndex, destination);
        }

        public void Clear(TimeSpan timeToLive) {
            // Ids of expired entity records drive file deletion, and then the file manager runs
            // its own expiry pass with the same time to live.
            var ids = entityStorageManager.ClearDocuments(timeToLive);
            foreach(var id in ids)
                DeleteDocumentFromFileStorage(id);
            fileStorageManager.ClearDocuments(timeToLive);
        }

        public void Release(string id) {
            // The result of the removal is ignored, so file deletion runs even when no entity
            // record was found.
            entityStorageManager.TryRemoveDocument(id);
            DeleteDocumentFromFileStorage(id);
        }

        public void UpdateLastAccessTime(string id) {
            entityStorageManager.UpdateDocumentLastAccessTime(id);
            fileStorageManager.UpdateDocumentLastAccessTime(id);
        }

        void DeleteDocumentFromFileStorage(string id) {
            // Errors are caught here so that in Clear one failing id does not stop the loop or the
            // file expiry pass after it.
            try {
                fileStorageManager.DeleteDocument(id);
            }
            catch(Exception e) {
                Logger.Error(e, string.Format(DeleteDocumentFaultFormatMessage, id));
            }
        }
    }
}
