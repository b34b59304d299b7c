/*
 * Stores document pages, report layouts and common files as block blobs in three containers,
 * stamping each blob's metadata with a UTC last-access time in round-trip format. Saves and the
 * Update methods write the stamp. The Clear methods list a whole container with metadata and
 * delete the blobs whose stamp is older than the given time to live. A document's pages share the
 * prefix documentId/, which lets the document-wide methods list, refresh and delete them together.
 */
namespace DevExpress.XtraReports.Web.Azure.WebDocumentViewer.Native {
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using Microsoft.WindowsAzure.Storage.Blob;

	/// <summary>
	/// Keeps pages, report layouts and named files as blobs. Each blob carries its last-access time
	/// in its metadata, which a save sets and an update sets again.
	/// </summary>
	public class AzureFileStorageManager : IAzureFileStorageManager {
		const string LastAccessTimeMetadataKey = "LastAccessTime";
		readonly IAzureBlobStorageService blobStorageService;

		public AzureFileStorageManager(IAzureBlobStorageService blobStorageService) {
			this.blobStorageService = blobStorageService;
		}

		public bool TryGetPage(string documentId, int pageIndex, Stream stream) {
			return TryGetBlob(GetPageBlob(documentId, pageIndex), stream);
		}

		public bool TryGetAllPages(string documentId, IEnumerable<Stream> streams) {
			// Select is lazy and All stops at the first false, so pages after a missing one are
			// not downloaded. Streams are matched to page indices by their position, starting at
			// 0.
			return streams.Select((stream, i) => TryGetPage(documentId, i, stream)).All(x => x);
		}

		public void SavePage(string documentId, int pageIndex, Stream stream) {
			SaveBlob(GetPageBlob(documentId, pageIndex), stream);
		}

		public void SaveAllPages(string documentId, IEnumerable<Stream> streams) {
			// Pages are numbered in stream order from 0. A document saved earlier with more pages
			// keeps its extra page blobs.
			int pageIndex = 0;
			foreach(var stream in streams) {
				SavePage(documentId, pageIndex++, stream);
			}
		}

		/// <summary>
		/// Deletes every blob under the document's prefix, so the page indices need not be known; a
		/// document with no pages does nothing.
		/// </summary>
		public void DeleteDocument(string documentId) {
			foreach(var blob in GetPageBlobs(documentId)) {
				blob.DeleteIfExists();
			}
		}

		public void UpdateDocumentLastAccessTime(string documentId) {
			foreach(var blob in GetPageBlobs(documentId)) {
				UpdateLastAccessTime(blob);
			}
		}

		public void ClearDocuments(TimeSpan timeToLive) {
			ClearContainer(blobStorageService.GetDocumentBlobContainer(), timeToLive);
		}

		public bool TryGetReport(string reportId, Stream stream) {
			return TryGetBlob(blobStorageService.GetReportBlobContainer().GetBlockBlobReference(reportId), stream);
		}

		public void SaveReport(string reportId, Stream stream) {
			SaveBlob(blobStorageService.GetReportBlobContainer().GetBlockBlobReference(reportId), stream);
		}

		public void DeleteReport(string reportId) {
			blobStorageService.GetReportBlobContainer().GetBlockBlobReference(reportId).DeleteIfExists();
		}

		public void UpdateReportLastAccessTime(string reportId) {
			UpdateLastAccessTime(blobStorageService.GetReportBlobContainer().GetBlockBlobReference(reportId));
		}

		public void ClearReports(TimeSpan timeToLive) {
			ClearContainer(blobStorageService.GetReportBlobContainer(), timeToLive);
		}

		public bool TryGetFile(string fileName, Stream stream) {
			return TryGetBlob(blobStorageService.GetCommonBlobContainer().GetBlockBlobReference(fileName), stream);
		}

		public void SaveFile(string fileName, Stream stream) {
			SaveBlob(blobStorageService.GetCommonBlobContainer().GetBlockBlobReference(fileName), stream);
		}

		public void DeleteFile(string fileName) {
			blobStorageService.GetCommonBlobContainer().GetBlockBlobReference(fileName).DeleteIfExists();
		}

		public void UpdateFileLastAccessTime(string fileName) {
			UpdateLastAccessTime(blobStorageService.GetCommonBlobContainer().GetBlockBlobReference(fileName));
		}

		public void ClearFiles(TimeSpan timeToLive) {
			ClearContainer(blobStorageService.GetCommonBlobContainer(), timeToLive);
		}

		/// <summary>
		/// A document's pages are named "{documentId}/{pageIndex}", so they are listed by prefix.
		/// </summary>
		CloudBlockBlob GetPageBlob(string documentId, int pageIndex) {
			// Invariant culture keeps the index digits fixed, so the name built here is the one
			// the prefix listing finds: page 3 of document abc is abc/3.
			return blobStorageService.GetDocumentBlobContainer().GetBlockBlobReference(documentId + "/" + pageIndex.ToString(CultureInfo.InvariantCulture));
		}

		IEnumerable<CloudBlob> GetPageBlobs(string documentId) {
			// The flat listing (true) returns blobs rather than virtual directories. ToList takes
			// the whole listing before any blob is deleted or updated.
			return blobStorageService.GetDocumentBlobContainer().ListBlobs(documentId + "/", true).OfType<CloudBlob>().ToList();
		}

		static bool TryGetBlob(CloudBlob blob, Stream stream) {
			if(!blob.Exists()) {
				return false;
			}
			blob.DownloadToStream(stream);
			return true;
		}

		static void SaveBlob(CloudBlockBlob blob, Stream stream) {
			// The stamp is set on the reference before the upload, so the upload writes it
			// together with the content.
			blob.Metadata[LastAccessTimeMetadataKey] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
			blob.UploadFromStream(stream);
		}

		static void UpdateLastAccessTime(CloudBlob blob) {
			blob.Metadata[LastAccessTimeMetadataKey] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
			// SetMetadata replaces all of the blob's metadata with the local set, which on a fresh
			// reference holds only this stamp. For a report or file that does not exist, this
			// storage call fails.
			blob.SetMetadata();
		}

		/// <summary>
		/// Deletes the blobs whose last access is older than timeToLive; a blob without the time is
		/// kept.
		/// </summary>
		static void ClearContainer(CloudBlobContainer container, TimeSpan timeToLive) {
			// Example: with a timeToLive of 10 minutes at 12:00 UTC, expiry is 11:50. A blob last
			// stamped at 11:49 is deleted, and one stamped at 11:50 is kept.
			var expiry = DateTime.UtcNow - timeToLive;
			// BlobListingDetails.Metadata loads each blob's metadata in the listing itself,
			// without a separate request per blob.
			foreach(var blob in container.ListBlobs(null, true, BlobListingDetails.Metadata).OfType<CloudBlob>()) {
				string lastAccessTime;
				if(blob.Metadata.TryGetValue(LastAccessTimeMetadataKey, out lastAccessTime)
					&& DateTime.Parse(lastAccessTime, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) < expiry) {
					blob.DeleteIfExists();
				}
			}
		}
	}
}
