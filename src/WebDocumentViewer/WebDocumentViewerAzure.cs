/*
 * Declares the contracts for running the web document viewer on Azure; only interfaces and one
 * enum appear here, with no state or behaviour. Provider interfaces hand out Service Bus clients,
 * queue names, table handles and the storage account. A communication service sends targeted
 * requests and broadcasts and handles incoming ones through string-keyed tables of TypedAction. An
 * entity store keeps document metadata and report info, and a file store keeps pages, reports and
 * named files as streams.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;
using Microsoft.ServiceBus.Messaging;
using DevExpress.XtraReports.Web.WebDocumentViewer.Native;
using DevExpress.XtraReports.Web.WebDocumentViewer.Native.DataContracts;

namespace DevExpress.XtraReports.Web.Azure.WebDocumentViewer {

    public interface IServiceBusItemsProvider {
        void CreateQueuesIfNotExist();
        TopicClient GetTopicClient();
        SubscriptionClient GetTopicSubscription();
        MessagingFactory GetMessagingFactory();
        string RequestQueueName { get; }
        string ResponseQueueName { get; }
    }

    public interface IAzureServiceTableProvider {
        CloudTable GetDocumentTable();
        CloudTable GetReportTable();
    }

    public interface IAzureStorageAccountProvider {
        CloudStorageAccount GetStorageAccount();
    }
}

namespace DevExpress.XtraReports.Web.Azure.WebDocumentViewer.Native {
    /// <summary>
    /// Lists the viewer operations that can be requested; the communication methods take action
    /// names as plain strings rather than as this enum.
    /// </summary>
    public enum RequestActionName {
        GetPage,
        GetBrickMap,
        GetBuildStatus,
        GetExportStatus,
        StopBuild,
        Release
    }
}

namespace DevExpress.XtraReports.Web.Azure.WebDocumentViewer.Native {
    public interface IAzureCommunicationService {
        /// <summary>
        /// Two action tables are passed, one for session requests and one for broadcasts, so a
        /// single call can handle both kinds for an entity; the stop predicate is the caller's way
        /// to end processing.
        /// </summary>
        void ProcessIncomingSessionRequests(string entityId, Func<bool> stopPredicate, Dictionary<string, TypedAction> sessionActions, Dictionary<string, TypedAction> broadcastActions);
        /// <summary>
        /// The timeout is whole seconds while the time to live is an optional TimeSpan; the class
        /// constraint lets TContract be null.
        /// </summary>
        TContract Request<TContract>(string id, string actionName, string jsonArgs, int timeoutSeconds, TimeSpan? timeToLive) where TContract : class;
        void Request(string id, string actionName, string jsonArgs, TimeSpan? timeToLive);
        void ProcessIncomingBroadcastMessages(string entityId, Func<bool> stopPredicate, Dictionary<string, TypedAction> broadcastActions);
        void SendBroadcastMessage(string id, string actionName, string jsonArgs, TimeSpan? timeToLive);
    }

    public interface IAzureEntityStorageManager {
        void SaveDocumentMetadata(string id, DocumentMetadata metadata);
        void SaveReport(string id, ReportInfo reportInfo);
        bool TryRemoveReport(string id);
        bool TryRemoveDocument(string id);
        void UpdateDocumentLastAccessTime(string id);
        void UpdateReportLastAccessTime(string id);
        /// <summary>
        /// Unlike the file store's clear methods, these return a sequence of strings.
        /// </summary>
        IEnumerable<string> ClearReports(TimeSpan timeToLive);
        IEnumerable<string> ClearDocuments(TimeSpan timeToLive);
        DocumentMetadata LoadDocumentMetadata(string id);
        ReportInfo LoadReport(string id);
    }
}
namespace DevExpress.XtraReports.Web.Azure.WebDocumentViewer {

    public interface IAzureFileStorageManager {
        /// <summary>
        /// Reads write into a stream the caller supplies, and the bool result reports success.
        /// </summary>
        bool TryGetPage(string documentId, int pageIndex, Stream stream);
        bool TryGetAllPages(string documentId, IEnumerable<Stream> streams);
        void SavePage(string documentId, int pageIndex, Stream stream);
        void SaveAllPages(string documentId, IEnumerable<Stream> streams);
        void DeleteDocument(string documentId);
        void UpdateDocumentLastAccessTime(string documentId);
        void ClearDocuments(TimeSpan timeToLive);
        bool TryGetReport(string reportId, Stream stream);
        void SaveReport(string reportId, Stream stream);
        void DeleteReport(string reportId);
        void UpdateReportLastAccessTime(string reportId);
        void ClearReports(TimeSpan timeToLive);
        bool TryGetFile(string fileName, Stream stream);
        void SaveFile(string fileName, Stream stream);
        void DeleteFile(string fileName);
        void UpdateFileLastAccessTime(string fileName);
        void ClearFiles(TimeSpan timeToLive);
    }
}
