/*
 * Obsolete cache cleaner settings that forward all four intervals unchanged to
 * CacheCleanerSettings.
 */
using System;
using DevExpress.XtraReports.Web.WebDocumentViewer;

namespace DevExpress.XtraReports.Web.Azure.WebDocumentViewer {
    [Obsolete("Use the DevExpress.XtraReports.Web.WebDocumentViewer.CacheCleanerSettings class instead")]
    public class AzureCacheCleanerSettings : CacheCleanerSettings {
        public static AzureCacheCleanerSettings CreateDefault() {
            // Defaults: first run after 30 seconds, then every 30 seconds. Reports expire after
            // 120 seconds and documents after 60.
            return new AzureCacheCleanerSettings(TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(120), TimeSpan.FromSeconds(60));
        }

        public AzureCacheCleanerSettings(TimeSpan dueTime, TimeSpan period, TimeSpan reportTimeToLive, TimeSpan documentTimeToLive) : base(dueTime, period, reportTimeToLive, documentTimeToLive) { }
    }
}
