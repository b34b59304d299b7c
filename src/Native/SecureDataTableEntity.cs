/*
 * Table row that stores one string value (EntityValue) under a partition key equal to an id. The
 * row key defaults to the shared constant.
 */
using Microsoft.WindowsAzure.Storage.Table;
namespace DevExpress.XtraReports.Web.Azure.Native {
    public class SecureDataTableEntity : TableEntity {
        public const string SecureDataTableEntityRowKey = "secureReportEnity";

        /// <summary>
        /// Parameterless constructor that table storage needs to materialize rows it reads.
        /// </summary>
        public SecureDataTableEntity() { }

        public SecureDataTableEntity(string id) : this(id, SecureDataTableEntityRowKey) { }

        public SecureDataTableEntity(string id, string entityRowKey) {
            this.PartitionKey = id;
            this.RowKey = entityRowKey;
        }

        public string EntityValue { get; set; }
    }
}
