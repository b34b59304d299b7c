/*
 * Stores report layouts and generated-document metadata for the web document viewer in Azure
 * tables, with each report's layout kept in a separate file storage. A report is one table row
 * keyed by its id with a fixed row key. A document has a "hot" row while generation is in progress
 * and a "generated" row once it is finished or has faulted. Both tables are fetched from the table
 * provider on first use and then cached. The cleanup methods delete rows picked by a time-to-live
 * query and yield the ids they removed, while the last-access updates merge a fresh UTC timestamp
 * into rows that already exist.
 */
using Microsoft.WindowsAzure.Storage.Table;
using DevExpress.XtraReports.Web.WebDocumentViewer;
using DevExpress.XtraReports.Web.WebDocumentViewer.Native;
using DevExpress.XtraReports.Web.WebDocumentViewer.Native.Services;
using DevExpress.XtraReports.Web.WebDocumentViewer.Native.DataContracts;
using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using DevExpress.XtraReports.Web.Native.ClientControls.Services;
using DevExpress.XtraReports.Web.ClientControls;
using DevExpress.XtraReports.Native.Interaction;
using DevExpress.DataAccess.Web;
using DevExpress.XtraReports.UI;
using System.ComponentModel.Design;
using DevExpress.XtraReports.Web.Native.ClientControls;
using DevExpress.XtraReports.Web.Azure.Native;

namespace DevExpress.XtraReports.Web.Azure.WebDocumentViewer.Native {
    public class AzureEntityStorageManager : IAzureEntityStorageManager {
        /// <summary>
        /// Format strings for the missing-report error and for the log line written when a table
        /// lookup fails.
        /// </summary>
        const string NoReportFaultMessage = "There is no report with id: '{0}'";
        const string TableOperationNotFoundFormatFaultMessage = "No {0} with the following ID are currently being generated: '{1}'";
        /// <summary>
        /// Both fields stay null until the matching property is first read.
        /// </summary>
        CloudTable reportTable;
        CloudTable documentTable;
        readonly IAzureServiceTableProvider serviceTableProvider;
        readonly IAzureFileStorageManager fileStorage;
        readonly WebDocumentViewerOperationLogger operationLogger;
        readonly IConnectionProviderFactory connectionProviderFactory;
        /// <summary>
        /// Resolved on every access, so it follows whatever instance the default logger service
        /// holds at that moment.
        /// </summary>
        static LoggerService Logger { get { return DefaultLoggerService.LoggerInstance; } }
        /// <summary>
        /// The provider is asked for the table only once; later reads reuse the cached table.
        /// </summary>
        internal CloudTable ReportTable {
            get {
                if(reportTable == null) {
                    reportTable = serviceTableProvider.GetReportTable();
                }
                return reportTable;
            }
        }
        internal CloudTable DocumentTable {
            get {
                if(documentTable == null) {
                    documentTable = serviceTableProvider.GetDocumentTable();
                }
                return documentTable;
            }
        }
        /// <summary>
        /// Only stores the dependencies; no table is touched until a method needs it.
        /// </summary>
        public AzureEntityStorageManager(IAzureServiceTableProvider serviceTableProvider, IAzureFileStorageManager fileStorage, WebDocumentViewerOperationLogger operationLogger, IConnectionProviderFactory connectionProviderFactory) {
            this.serviceTableProvider = serviceTableProvider;
            this.fileStorage = fileStorage;
            this.operationLogger = operationLogger;
            this.connectionProviderFactory = connectionProviderFactory;
        }
        /// <summary>
        /// An empty id throws ArgumentNullException, just like a null one.
        /// </summary>
        public void SaveDocumentMetadata(string id, DocumentMetadata documentMetadata) {
            if(string.IsNullOrEmpty(id)) {
                throw new ArgumentNullException("id");
            }
            // An unfinished document with no fault gets only a "hot" row marking it as in
            // progress. Insert fails if a row with the same id and row key already exists.
            if(!documentMetadata.Finished && string.IsNullOrEmpty(documentMetadata.FaultMessage)) {
                DocumentTableEntity emptyEntity = new DocumentTableEntity(id, "hot");
                TableOperation addIdOnlyOperation = TableOperation.Insert(emptyEntity);
                DocumentTable.Execute(addIdOnlyOperation);
                return;
            }
            // Drill-down keys and sorting state are stored as JSON strings so they fit in single
            // table columns; LoadDocumentMetadata parses them back.
            string drillDownKeys = null;
            if(documentMetadata.DocumentDetails != null && documentMetadata.DocumentDetails.DrillDownKeys != null) {
                drillDownKeys = JsonSerializer.Stringify(documentMetadata.DocumentDetails.DrillDownKeys);
            }
            string sortingState = null;
            if(documentMetadata.DocumentDetails != null && documentMetadata.DocumentDetails.SortingState != null) {
                sortingState = JsonSerializer.Stringify(documentMetadata.DocumentDetails.SortingState);
            }
            // These defaults apply when DocumentDetails is null. For example, a faulted document
            // with no details is stored with PageCount 0 and both flags false.
            bool canPerformContinuousExport = false;
            int pageCount = 0;
            bool hasEditingFields = false;
            if(documentMetadata.DocumentDetails != null) {
                canPerformContinuousExport = documentMetadata.DocumentDetails.CanPerformContinuousExport;
                pageCount = documentMetadata.DocumentDetails.PageCount;
                hasEditingFields = documentMetadata.DocumentDetails.HasEditingFields;
            }
            // Finished and faulted documents share the "generated" row key, and only FaultMessage
            // tells them apart when they are read back.
            DocumentTableEntity entity = new DocumentTableEntity(id, "generated") {
                DrillDownKeys = drillDownKeys,
                SortingState = sortingState,
                PageCount = pageCount,
                HasEditingFields = hasEditingFields,
                CanPerformContinuousExport = canPerformContinuousExport,
                FaultMessage = documentMetadata.FaultMessage
            };
            try {
                // InsertOrReplace overwrites any earlier "generated" row for the same id.
                TableOperation insertEntityOperation = TableOperation.InsertOrReplace(entity);
                DocumentTable.Execute(insertEntityOperation);
            }
            finally {
                // This runs in a finally block, so the "hot" marker is removed even when the write
                // above throws. A missing marker yields a null Result and nothing is deleted.
                var tableOperation = TableOperation.Retrieve<DocumentTableEntity>(id, "hot");
                var result = DocumentTable.Execute(tableOperation);
                if (result != null && result.Result != null) {
                    TableOperation hotOnlyEntityDeleteOperation = TableOperation.Delete((ITableEntity)result.Result);
                    DocumentTable.Execute(hotOnlyEntityDeleteOperation);
                }
            }
        }
        /// <summary>
        /// A null reportInfo or a null Report skips the file write, but a table row is still
        /// inserted, with ReportUrl null when no metadata is given.
        /// </summary>
        public void SaveReport(string id, ReportInfo reportInfo) {
            string reportUrl = null;
            if (reportInfo != null) {
                if (reportInfo.Report != null) {
                    using (var ms = new MemoryStream()) {
                        reportInfo.Report.SaveLayout(ms, false);
                        // Rewinds the stream after SaveLayout so the file storage reads the layout
                        // from its first byte.
                        ms.Position = 0;
                        fileStorage.SaveReport(id, ms);
                    }
                }
                if (reportInfo.Metadata != null) {
                    reportUrl = reportInfo.Metadata.ReportUrl;
                }
            }
            ReportTableEntity entity = new ReportTableEntity(id) {
                ReportUrl = reportUrl
            };
            // Insert throws if a row already exists for this id, so each id can be saved only
            // once.
            TableOperation operation = TableOperation.Insert(entity);
            ReportTable.Execute(operation);
        }
        /// <summary>
        /// Only the "generated" row is targeted; a leftover "hot" row is not touched. The method
        /// returns true when no row exists and false only when the delete itself throws; errors
        /// from the retrieve propagate.
        /// </summary>
        public bool TryRemoveDocument(string id) {
            if(string.IsNullOrEmpty(id)) {
                throw new ArgumentNullException("id");
            }
            var tableOperation = TableOperation.Retrieve(id, "generated");
            var result = DocumentTable.Execute(tableOperation);
            if (result.Result != null) {
                try {
                    TableOperation entityDeleteOperation = TableOperation.Delete((ITableEntity)result.Result);
                    DocumentTable.Execute(entityDeleteOperation);
                } catch {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Removes only the table row; the layout held in file storage is left as it is. Returns
        /// true when no row exists and false when the delete throws.
        /// </summary>
        public bool TryRemoveReport(string id) {
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentNullException("id");
            }
            var tableOperation = TableOperation.Retrieve(id, ReportTableEntity.ReportTableEntityRowKey);
            var result = ReportTable.Execute(tableOperation);
            if (result.Result != null)
            {
                try
                {
                    TableOperation entityDeleteOperation = TableOperation.Delete((ITableEntity)result.Result);
                    ReportTable.Execute(entityDeleteOperation);
                }
                catch
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Both a missing row and a missing layout file throw the same ArgumentException, so
        /// callers cannot tell the two cases apart.
        /// </summary>
        public ReportInfo LoadReport(string id) {
            TableOperation operation = TableOperation.Retrieve<ReportTableEntity>(id, ReportTableEntity.ReportTableEntityRowKey);
            TableResult resultOperation = ReportTable.Execute(operation);
            if (resultOperation == null || resultOperation.Result == null) {
                throw new ArgumentException(string.Format(NoReportFaultMessage, id));
            }
            ReportTableEntity reportEntity = (ReportTableEntity)resultOperation.Result;
            XtraReport report;
            using (var ms = new MemoryStream()) {
                // The file is looked up by the id that the entity returns, not by the raw id
                // passed in.
                bool couldLoadReport = fileStorage.TryGetReport(reportEntity.GetReportId(), ms);
                if (!couldLoadReport) {
                    throw new ArgumentException(string.Format(NoReportFaultMessage, id));
                }
                // Rewinds the stream after it is filled so FromStream reads the whole layout.
                ms.Position = 0;
                report = XtraReport.FromStream(ms, true);
                // Attaches connection providers from the factory to the loaded report's printing
                // system before it is returned.
                StubConnectionProviderFactory.AddConnectionProvider(report.PrintingSystem, connectionProviderFactory, false);
            }
            operationLogger.ReportLoadedFromLayout(id, report);
            ReportMetadata reportMetadata = new ReportMetadata() {
                ReportUrl = reportEntity.ReportUrl
            };
            return new ReportInfo(report, reportMetadata);
        }
        /// <summary>
        /// A WebException is logged only at Info level, and null is returned, so callers see it the
        /// same way as a missing document.
        /// </summary>
        public DocumentMetadata LoadDocumentMetadata(string id) {
            TableOperation operation = TableOperation.Retrieve<DocumentTableEntity>(id, "generated");
            TableResult resultOperation;
            DocumentTableEntity metadata;
            try {
                resultOperation = DocumentTable.Execute(operation);
                metadata = resultOperation.Result as DocumentTableEntity;
            } catch(WebException) {
                Logger.Info(string.Format(TableOperationNotFoundFormatFaultMessage, "documents", id));
                return null;
            }
            if(metadata == null) {
                return null;
            }
            Dictionary<string, bool> drillDownKeys = null;
            // An empty string or the literal "[]" gives null instead of being parsed.
            if (!string.IsNullOrEmpty(metadata.DrillDownKeys) && metadata.DrillDownKeys != "[]") {
                drillDownKeys = ActionHelper.Read<Dictionary<string, bool>>(metadata.DrillDownKeys);
            }
            Dictionary<string, List<SortingFieldInfo>> sortingState = null;
            if (!string.IsNullOrEmpty(metadata.SortingState) && metadata.SortingState != "[]") {
                sortingState = ActionHelper.Read<Dictionary<string, List<SortingFieldInfo>>>(metadata.SortingState);
            }
            // A faulted row returns only the fault message. Any drill-down or sorting data parsed
            // above is dropped and Finished stays false.
            if (!string.IsNullOrEmpty(metadata.FaultMessage)) {
                return new DocumentMetadata() { FaultMessage = metadata.FaultMessage };
            }
            GeneratedDocumentDetails generatedDocumentDetails = new GeneratedDocumentDetails() {
                DrillDownKeys = drillDownKeys,
                SortingState = sortingState,
                PageCount = metadata.PageCount,
                HasEditingFields = metadata.HasEditingFields,
                CanPerformContinuousExport = metadata.CanPerformContinuousExport
            };
            // Without a fault, a "generated" row is written only for a finished document.
            return new DocumentMetadata() { Finished = true, DocumentDetails = generatedDocumentDetails };
        }
        /// <summary>
        /// This is an iterator, so nothing is queried or deleted until the caller enumerates it.
        /// Each row is deleted on its own. A failed delete is passed to the helper, and that row's
        /// id is not yielded.
        /// </summary>
        public IEnumerable<string> ClearReports(TimeSpan timeToLive) {
            TableQuery<DynamicTableEntity> rangeQuery = CloudTableHelper.CreateFilterConditionQuery(timeToLive);
            foreach (var entity in ReportTable.ExecuteQuery(rangeQuery)) {
                bool deleted = false;
                try {
                    TableOperation operation = TableOperation.Delete(entity);
                    ReportTable.Execute(operation);
                    deleted = true;
                } catch(Exception ex) {
                    CloudTableHelper.ProcessCleanTableException("Reports", entity.PartitionKey, entity.RowKey, ex);
                }
                if (deleted) {
                    // The partition key is the report id passed to SaveReport.
                    yield return entity.PartitionKey;
                }
            }
        }
        /// <summary>
        /// Works like ClearReports. One id is yielded per deleted row, so a document whose "hot"
        /// and "generated" rows both match the query can appear twice.
        /// </summary>
        public IEnumerable<string> ClearDocuments(TimeSpan timeToLive) {
            TableQuery<DynamicTableEntity> rangeQuery = CloudTableHelper.CreateFilterConditionQuery(timeToLive);
            foreach (var entity in DocumentTable.ExecuteQuery(rangeQuery)) {
                bool deleted = false;
                try {
                    TableOperation operation = TableOperation.Delete(entity);
                    DocumentTable.Execute(operation);
                    deleted = true;
                } catch(Exception ex) {
                    CloudTableHelper.ProcessCleanTableException("Documents", entity.PartitionKey, entity.RowKey, ex);
                }
                if(deleted) {
                    yield return entity.PartitionKey;
                }
            }
        }
        /// <summary>
        /// Only "generated" rows are updated. A missing row, or a lookup that fails with a
        /// WebException, returns silently.
        /// </summary>
        public void UpdateDocumentLastAccessTime(string id) {
            string logFaultMessage = "UpdateDocumentLastAccessTime. " + string.Format(TableOperationNotFoundFormatFaultMessage, "documents", id);
            var entity = RetrieveTableEntity<DocumentTableEntity>(DocumentTable, id, "generated", logFaultMessage);
            if(entity == null) {
                return;
            }
            entity.LastAccessTime = DateTime.UtcNow;
            // InsertOrMerge keeps the other stored columns and sends no ETag, so no concurrency
            // conflict is raised.
            TableOperation insertOrMergeOperation = TableOperation.InsertOrMerge(entity);
            DocumentTable.Execute(insertOrMergeOperation);
        }
        /// <summary>
        /// Works like UpdateDocumentLastAccessTime, but for the single report row under the fixed
        /// report row key.
        /// </summary>
        public void UpdateReportLastAccessTime(string id) {
            string logFaultMessage = "UpdateReportLastAccessTime. " + string.Format(TableOperationNotFoundFormatFaultMessage, "reports", id);
            var entity = RetrieveTableEntity<ReportTableEntity>(ReportTable, id, ReportTableEntity.ReportTableEntityRowKey, logFaultMessage);
            if (entity == null) {
                return;
            }
            entity.LastAccessTime = DateTime.UtcNow;
            TableOperation insertOrMergeOperation = TableOperation.InsertOrMerge(entity);
            ReportTable.Execute(insertOrMergeOperation);
        }
        /// <summary>
        /// Returns null both when the row does not exist and when the lookup throws a WebException,
        /// which is logged as an error; any other exception propagates to the caller.
        /// </summary>
        T RetrieveTableEntity<T>(CloudTable table, string id, string rowKey, string logFaultMessage) where T : TableEntity {
            var tableOperation = TableOperation.Retrieve<T>(id, rowKey);
            T entity;
            TableResult resultOperation;
            try {
                resultOperation = table.Execute(tableOperation);
                entity = resultOperation.Result as T;
            } catch(WebException e) {
                Logger.Error(e, logFaultMessage);
                return null;
            }
            return entity;
        }
    }
}
