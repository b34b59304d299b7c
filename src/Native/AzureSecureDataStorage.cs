/*
 * Stores strings in an Azure table and returns a random key, so callers pass the key around
 * instead of the value. Protect writes a SecureDataTableEntity whose partition key is a new GUID.
 * Unprotect reads that row back using the GUID and the entity's fixed row key. Clear deletes aged
 * rows one at a time. The table is fetched from the injected provider on first use and then
 * reused.
 */
namespace DevExpress.XtraReports.Web.Azure.Native {
	using System;
	using DevExpress.Utils;
	using DevExpress.XtraReports.Web.ClientControls;
	using Microsoft.WindowsAzure.Storage.Table;

	public class AzureSecureDataStorage : ISecureDataConverter {
		CloudTable secureDataTable;
		readonly IAzureSecureDataTableProvider tableProvider;
		/// <summary>
		/// Lazy: the provider is asked only once, unless it returns null.
		/// </summary>
		internal CloudTable SecureDataTable {
			get {
				if(secureDataTable == null) {
					secureDataTable = tableProvider.GetSecureDataTable();
				}
				return secureDataTable;
			}
		}
		public AzureSecureDataStorage(IAzureSecureDataTableProvider tableProvider) {
			this.tableProvider = tableProvider;
		}
		public void Clear(TimeSpan timeToLive) {
			var query = CloudTableHelper.CreateFilterConditionQuery(timeToLive);
			foreach (var entity in SecureDataTable.ExecuteQuery(query)) {
				try {
					var deleteTableOperation = TableOperation.Delete(entity);
					SecureDataTable.Execute(deleteTableOperation);
				} catch(Exception ex) {
					// A failed delete is passed to the helper and the loop moves on to the next
					// entity.
					CloudTableHelper.ProcessCleanTableException("SecureEntities", entity.PartitionKey, entity.RowKey, ex);
				}
			}
		}
		public string Protect(string entity) {
			Guard.ArgumentIsNotNullOrEmpty(entity, "entity");
			// The "N" format gives 32 hex digits with no hyphens, and that string is the only
			// handle the caller gets.
			var guid = Guid.NewGuid().ToString("N");
			var secureDataTableEntity = new SecureDataTableEntity(guid) { EntityValue = entity };
			var insert = TableOperation.InsertOrReplace(secureDataTableEntity);
			SecureDataTable.Execute(insert);
			return guid;
		}
		public string Unprotect(string protectedEntity) {
			var find = TableOperation.Retrieve<SecureDataTableEntity>(protectedEntity, SecureDataTableEntity.SecureDataTableEntityRowKey);
			var findResults = SecureDataTable.Execute(find);
			// An unknown or expired key raises ArgumentException rather than returning null.
			if(findResults.Result == null) {
				throw new ArgumentException("There is no entity with id: '" + protectedEntity + "'");
			}
			var result = (SecureDataTableEntity)findResults.Result;
			return result.EntityValue;
		}
	}
}
