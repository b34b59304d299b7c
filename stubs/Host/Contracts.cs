// Stand-in for the reporting host's storage interfaces, data contracts and settings that the
// plug-in implements, reads and writes.
namespace DevExpress.XtraReports.Web.WebDocumentViewer {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using DevExpress.XtraReports.UI;

    public interface IDocumentPersistentStorage {
        string CreateNew(Stream metadataStream);
        void SetMetadata(string id, Stream metadataStream);
        bool TryGetMetadata(string id, Stream destination);
        void SaveAllPages(string id, IEnumerable<Stream> data);
        void SavePage(string id, int pageIndex, Stream pageData);
        bool TryGetAllPages(string id, IEnumerable<Stream> destinations);
        bool TryGetPage(string id, int pageIndex, Stream destination);
        void Clear(TimeSpan timeToLive);
        void Release(string id);
        void UpdateLastAccessTime(string id);
    }

    public class CacheCleanerSettings {
        public TimeSpan DueTime { get; private set; }
        public TimeSpan Period { get; private set; }
        public TimeSpan ReportTimeToLive { get; private set; }
        public TimeSpan DocumentTimeToLive { get; private set; }

        public CacheCleanerSettings(TimeSpan dueTime, TimeSpan period, TimeSpan reportTimeToLive, TimeSpan documentTimeToLive) {
            DueTime = dueTime;
            Period = period;
            ReportTimeToLive = reportTimeToLive;
            DocumentTimeToLive = documentTimeToLive;
        }
    }

    /// <summary>
    /// The host's hook for a report read back from its layout; the stand-in does nothing with it.
    /// </summary>
    public class WebDocumentViewerOperationLogger {
        public virtual void ReportLoadedFromLayout(string reportId, XtraReport report) { }
    }
}

namespace DevExpress.XtraReports.Web.WebDocumentViewer.Native {
    using DevExpress.XtraReports.UI;

    public class ReportMetadata {
        public string ReportUrl { get; set; }
    }

    public class ReportInfo {
        public XtraReport Report { get; private set; }
        public ReportMetadata Metadata { get; private set; }

        public ReportInfo(XtraReport report, ReportMetadata metadata) {
            Report = report;
            Metadata = metadata;
        }
    }
}

namespace DevExpress.XtraReports.Web.WebDocumentViewer.Native.DataContracts {
    using System.Collections.Generic;

    public class SortingFieldInfo {
    }

    public class GeneratedDocumentDetails {
        public Dictionary<string, bool> DrillDownKeys { get; set; }
        public Dictionary<string, List<SortingFieldInfo>> SortingState { get; set; }
        public int PageCount { get; set; }
        public bool HasEditingFields { get; set; }
        public bool CanPerformContinuousExport { get; set; }
    }

    public class DocumentMetadata {
        public bool Finished { get; set; }
        public string FaultMessage { get; set; }
        public GeneratedDocumentDetails DocumentDetails { get; set; }
    }
}

namespace DevExpress.XtraReports.Web.WebDocumentViewer.Native.Services {
    using System;
    using DevExpress.XtraReports.Web.WebDocumentViewer.Native.DataContracts;

    public interface IReportStorage {
        void Clear(TimeSpan timeToLive);
        ReportInfo Get(string id);
        void Release(string id);
        void Save(string id, ReportInfo report);
        bool UpdateTimeStamp(string id);
    }

    /// <summary>
    /// Reaches a document that is being rendered, one member per request action.
    /// </summary>
    public interface IDocumentManagementService {
        byte[] GetPage(string documentId, int pageIndex);
        string GetBrickMap(string documentId, int pageIndex);
        DocumentMetadata GetBuildStatus(string documentId);
        string GetExportStatus(string documentId, string exportId);
        void StopBuild(string documentId);
        void Release(string documentId);
    }
}

namespace DevExpress.XtraReports.Web.ClientControls {
    public interface ISecureDataConverter {
        string Protect(string entity);
        string Unprotect(string protectedEntity);
    }
}

namespace DevExpress.DataAccess.Web {
    public interface IConnectionProviderFactory {
    }
}

namespace DevExpress.XtraReports.Native.Interaction {
    using System.ComponentModel.Design;
    using DevExpress.DataAccess.Web;

    /// <summary>
    /// The host's default connection-provider factory.
    /// </summary>
    public class StubConnectionProviderFactory : IConnectionProviderFactory {
        public static void AddConnectionProvider(IServiceContainer serviceContainer, IConnectionProviderFactory factory, bool promote) {
            serviceContainer.AddService(typeof(IConnectionProviderFactory), factory, promote);
        }
    }
}
