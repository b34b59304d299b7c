/*
 * Shared helpers for the cache cleaners: a query that selects table entities past their lifetime,
 * and a standard error log entry for an entity that could not be removed.
 */
using System;
using DevExpress.XtraReports.Web.ClientControls;
using DevExpress.XtraReports.Web.Native.ClientControls.Services;
using Microsoft.WindowsAzure.Storage.Table;

namespace DevExpress.XtraReports.Web.Azure.Native {
    static class CloudTableHelper {
        static LoggerService Logger { get { return DefaultLoggerService.LoggerInstance; } }

        /// <summary>
        /// Matches entities whose Timestamp is earlier than now minus timeToLive. For example, with
        /// a 120-second lifetime at 12:00:00, rows last written before 11:58:00 are selected.
        /// Younger rows are left in place.
        /// </summary>
        public static TableQuery<DynamicTableEntity> CreateFilterConditionQuery(TimeSpan timeToLive) {
            return new TableQuery<DynamicTableEntity>().Where(TableQuery.GenerateFilterConditionForDate("Timestamp", "lt", DateTimeOffset.Now - timeToLive));
        }

        /// <summary>
        /// Logs the failure instead of rethrowing it.
        /// </summary>
        public static void ProcessCleanTableException(string containerName, string entityPartitionKey, string entityRowKey, Exception e) {
            Logger.Error(e, string.Format("Cleaner - Cannot clean the {0} container (partitionKey: '{1}', rowKey: '{2}')", containerName, entityPartitionKey, entityRowKey));
        }
    }
}
