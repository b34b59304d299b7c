// The host's containers are shared by the whole process, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ReportingAzure.Tests {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using DevExpress.DataAccess.Web;
    using DevExpress.XtraReports.UI;
    using DevExpress.XtraReports.Web.Azure.Native;
    using DevExpress.XtraReports.Web.Azure.ReportDesigner;
    using DevExpress.XtraReports.Web.Azure.WebDocumentViewer;
    using DevExpress.XtraReports.Web.Azure.WebDocumentViewer.Native;
    using DevExpress.XtraReports.Web.ClientControls;
    using DevExpress.XtraReports.Web.Native.ClientControls;
    using DevExpress.XtraReports.Web.WebDocumentViewer;
    using DevExpress.XtraReports.Web.WebDocumentViewer.Native;
    using DevExpress.XtraReports.Web.WebDocumentViewer.Native.DataContracts;
    using DevExpress.XtraReports.Web.WebDocumentViewer.Native.Services;
    using Microsoft.WindowsAzure.Storage;
    using Microsoft.WindowsAzure.Storage.Table;
    using Xunit;

    /// <summary>
    /// Runs against Azurite on 127.0.0.1 (the README's test command starts it).
    /// </summary>
    public class StorageTests {
        /// <summary>
        /// Development storage connection string, also used by ServiceBusTests as the storage side
        /// of both servers.
        /// </summary>
        public const string Storage = "UseDevelopmentStorage=true";
        /// <summary>
        /// Clear tests sleep twice this, four seconds, so anything written before the sleep is
        /// older than the two-second limit and anything written after it is newer.
        /// </summary>
        static readonly TimeSpan TimeToLive = TimeSpan.FromSeconds(2);

        /// <summary>
        /// xUnit runs the constructor before each test, so each test starts from this registration
        /// whatever an earlier test registered, such as a bad connection string or a Service Bus.
        /// </summary>
        public StorageTests() {
            AzureWebDocumentViewerContainer.UseAzureEnvironment(Storage);
        }

        static T Resolve<T>() {
            return DefaultWebDocumentViewerContainer.Resolve<T>();
        }

        /// <summary>
        /// Rewound to 0 so the reader consumes the JSON from its start; a MemoryStream left at its
        /// end yields no bytes.
        /// </summary>
        static Stream Json(object value) {
            var stream = new MemoryStream();
            ActionHelper.Write(value, stream);
            stream.Position = 0;
            return stream;
        }

        static Stream Text(string value) {
            return new MemoryStream(Encoding.UTF8.GetBytes(value));
        }

        /// <summary>
        /// ToArray returns the whole buffer regardless of position, so no rewind is needed; a page
        /// that TryGetPage reports missing gives null.
        /// </summary>
        static string ReadPage(IDocumentPersistentStorage documents, string id, int pageIndex) {
            var page = new MemoryStream();
            return documents.TryGetPage(id, pageIndex, page) ? Encoding.UTF8.GetString(page.ToArray()) : null;
        }

        /// <summary>
        /// Unlike ReadPage, the stream is parsed, so it is rewound after TryGetMetadata has written
        /// into it and moved the position to its end.
        /// </summary>
        static DocumentMetadata ReadMetadata(IDocumentPersistentStorage documents, string id) {
            var metadata = new MemoryStream();
            if(!documents.TryGetMetadata(id, metadata)) {
                return null;
            }
            metadata.Position = 0;
            return DocumentStorage.MetaFromStream(id, metadata);
        }

        /// <summary>
        /// Creates a document with empty metadata, then marks it finished with one page and saves
        /// that page as "page", the shape the Clear and page tests read back.
        /// </summary>
        static string NewFinishedDocument(IDocumentPersistentStorage documents) {
            var id = documents.CreateNew(Json(new DocumentMetadata()));
            documents.SetMetadata(id, Json(new DocumentMetadata { Finished = true, DocumentDetails = new GeneratedDocumentDetails { PageCount = 1 } }));
            documents.SavePage(id, 0, Text("page"));
            return id;
        }

        [Fact]
        public void UseAzureEnvironmentHandsOutAzureServicesAndCacheCleanerDefaults() {
            Assert.IsType<AzureDocumentPersistentStorage>(Resolve<IDocumentPersistentStorage>());
            Assert.IsType<AzureReportStorage>(Resolve<IReportStorage>());
            var settings = Resolve<CacheCleanerSettings>();
            // Expected: DueTime 30 s, Period 30 s, ReportTimeToLive 120 s, DocumentTimeToLive 60
            // s, compared in whole seconds, so two minutes becomes 120.
            Assert.Equal(new[] { 30, 30, 120, 60 }, new[] { settings.DueTime, settings.Period, settings.ReportTimeToLive, settings.DocumentTimeToLive }.Select(x => (int)x.TotalSeconds));
        }

        [Theory]
        [InlineData("")]
        [InlineData("not a connection string")]
        public void EmptyOrUnparsableConnectionStringIsRefused(string connectionString) {
            // Registration accepts any string; the ArgumentException, or a subclass of it, only
            // comes when the storage is resolved.
            AzureWebDocumentViewerContainer.UseAzureEnvironment(connectionString);
            Assert.ThrowsAny<ArgumentException>(() => Resolve<IDocumentPersistentStorage>());
        }

        [Fact]
        public void ReportRoundTripsAndIsReleased() {
            var reports = Resolve<IReportStorage>();
            var id = Guid.NewGuid().ToString("N");
            reports.Save(id, new ReportInfo(new XtraReport { Name = "Invoice" }, new ReportMetadata { ReportUrl = "reports/invoice" }));

            var loaded = reports.Get(id);
            Assert.Equal("Invoice", loaded.Report.Name);
            Assert.Equal("reports/invoice", loaded.Metadata.ReportUrl);
            // The loaded report's printing system is given the container's own
            // IConnectionProviderFactory instance, checked by reference.
            Assert.Same(Resolve<IConnectionProviderFactory>(), loaded.Report.PrintingSystem.GetService(typeof(IConnectionProviderFactory)));

            reports.Release(id);
            // After Release the id is as unknown as a fresh GUID: both reads throw
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => reports.Get(id));
            Assert.Throws<ArgumentException>(() => reports.Get(Guid.NewGuid().ToString("N")));
        }

        [Fact]
        public void FinishedMetadataReplacesTheHotRowAndReadsBack() {
            var documents = Resolve<IDocumentPersistentStorage>();
            var id = documents.CreateNew(Json(new DocumentMetadata()));
            // Metadata written by CreateNew is not reported back: TryGetMetadata fails for it, so
            // ReadMetadata gives null.
            Assert.Null(ReadMetadata(documents, id));

            // Drill-down keys and sorting state make the nested dictionaries part of the round
            // trip.
            var details = new GeneratedDocumentDetails {
                PageCount = 3,
                DrillDownKeys = new Dictionary<string, bool> { { "0,1", true } },
                SortingState = new Dictionary<string, List<SortingFieldInfo>> { { "band", new List<SortingFieldInfo> { new SortingFieldInfo() } } }
            };
            documents.SetMetadata(id, Json(new DocumentMetadata { Finished = true, DocumentDetails = details }));
            var metadata = ReadMetadata(documents, id);
            Assert.True(metadata.Finished);
            Assert.Equal(3, metadata.DocumentDetails.PageCount);
            Assert.True(metadata.DocumentDetails.DrillDownKeys["0,1"]);
            Assert.Single(metadata.DocumentDetails.SortingState["band"]);
            // The table is read directly: once finished metadata is set, no row remains under the
            // document id as partition key and "hot" as row key.
            var table = CloudStorageAccount.Parse(Storage).CreateCloudTableClient().GetTableReference("dxxrdocuments");
            Assert.Null(table.Execute(TableOperation.Retrieve(id, "hot")).Result);
        }

        [Fact]
        public void FaultMessageWinsOverDetails() {
            var documents = Resolve<IDocumentPersistentStorage>();
            var id = documents.CreateNew(Json(new DocumentMetadata()));
            // Metadata carrying both a fault message and details reads back with the fault message
            // and null details.
            documents.SetMetadata(id, Json(new DocumentMetadata { FaultMessage = "failed", DocumentDetails = new GeneratedDocumentDetails { PageCount = 2 } }));
            var metadata = ReadMetadata(documents, id);
            Assert.Equal("failed", metadata.FaultMessage);
            Assert.Null(metadata.DocumentDetails);
        }

        [Fact]
        public void PagesRoundTripAndReleaseRemovesTheDocument() {
            var documents = Resolve<IDocumentPersistentStorage>();
            var id = NewFinishedDocument(documents);
            // Page 1 is added after page 0; page 2 is never saved, so reading it gives null.
            documents.SavePage(id, 1, Text("second"));
            Assert.Equal("page", ReadPage(documents, id, 0));
            Assert.Null(ReadPage(documents, id, 2));

            var all = Guid.NewGuid().ToString("N");
            // SaveAllPages works on an id that CreateNew never made; asking TryGetAllPages for
            // three pages when two were saved fails.
            documents.SaveAllPages(all, new[] { Text("a"), Text("b") });
            var pages = new[] { new MemoryStream(), new MemoryStream() };
            Assert.True(documents.TryGetAllPages(all, pages));
            Assert.Equal("ab", string.Concat(pages.Select(x => Encoding.UTF8.GetString(x.ToArray()))));
            Assert.False(documents.TryGetAllPages(all, new[] { new MemoryStream(), new MemoryStream(), new MemoryStream() }));

            // Release removes the metadata and the pages, so both reads come back null.
            documents.Release(id);
            Assert.Null(ReadMetadata(documents, id));
            Assert.Null(ReadPage(documents, id, 1));
        }

        [Fact]
        public void ClearDropsOldReportsAndKeepsTouchedOnes() {
            var reports = Resolve<IReportStorage>();
            string[] ids = { Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N") };
            foreach(var id in ids) {
                // Each report's name is its id, so the survivor can be identified after Clear;
                // metadata is left null.
                reports.Save(id, new ReportInfo(new XtraReport { Name = id }, null));
            }
            // Both reports are now about four seconds old; touching the second resets its last
            // access time, so Clear with the two-second limit drops only the first.
            Thread.Sleep(TimeToLive + TimeToLive);
            Resolve<IAzureEntityStorageManager>().UpdateReportLastAccessTime(ids[1]);

            reports.Clear(TimeToLive);
            Assert.Throws<ArgumentException>(() => reports.Get(ids[0]));
            Assert.Equal(ids[1], reports.Get(ids[1]).Report.Name);
        }

        [Fact]
        public void ClearDropsOldDocumentsAndKeepsTouchedOnes() {
            var documents = Resolve<IDocumentPersistentStorage>();
            var old = NewFinishedDocument(documents);
            var touched = NewFinishedDocument(documents);
            Thread.Sleep(TimeToLive + TimeToLive);
            // Same pattern for documents: after the sleep only the touched one is younger than two
            // seconds, and Clear removes the other's metadata and page together.
            documents.UpdateLastAccessTime(touched);

            documents.Clear(TimeToLive);
            Assert.Null(ReadMetadata(documents, old));
            Assert.Null(ReadPage(documents, old, 0));
            Assert.Equal(1, ReadMetadata(documents, touched).DocumentDetails.PageCount);
            Assert.Equal("page", ReadPage(documents, touched, 0));
        }

        [Fact]
        public void ClearDropsOldFilesAndKeepsNewOnes() {
            var files = Resolve<IAzureFileStorageManager>();
            files.SaveFile("old.txt", Text("old"));
            files.SaveReport("old-layout", Text("old"));
            // Files and layouts saved before the sleep are older than the two-second limit, and
            // those saved after it are not.
            Thread.Sleep(TimeToLive + TimeToLive);
            files.SaveFile("new.txt", Text("new"));
            files.SaveReport("new-layout", Text("new"));

            files.ClearFiles(TimeToLive);
            files.ClearReports(TimeToLive);
            Assert.False(files.TryGetFile("old.txt", new MemoryStream()));
            Assert.False(files.TryGetReport("old-layout", new MemoryStream()));
            var content = new MemoryStream();
            Assert.True(files.TryGetFile("new.txt", content));
            Assert.Equal("new", Encoding.UTF8.GetString(content.ToArray()));
            Assert.True(files.TryGetReport("new-layout", new MemoryStream()));
        }

        [Fact]
        public void DesignerProtectsValuesAndClearsOldOnes() {
            // The designer's Azure registration makes the secure data converter resolvable from
            // the same container.
            AzureReportDesignerContainer.UseAzureEnvironment(Storage);
            var converter = Resolve<ISecureDataConverter>();
            var old = converter.Protect("old secret");
            // A protected value is a 32-character lowercase hex key, the shape of a Guid in "N"
            // format, and Unprotect turns it back into the plain text.
            Assert.Matches("^[0-9a-f]{32}$", old);
            Assert.Equal("old secret", converter.Unprotect(old));
            // An empty value cannot be protected and an unknown key cannot be unprotected; both
            // throw ArgumentException.
            Assert.Throws<ArgumentException>(() => converter.Protect(""));
            Assert.Throws<ArgumentException>(() => converter.Unprotect(Guid.NewGuid().ToString("N")));

            Thread.Sleep(TimeToLive + TimeToLive);
            // Protected after the sleep, so it is younger than the limit; the converter is cast
            // because Clear is called on AzureSecureDataStorage.
            var fresh = converter.Protect("new secret");
            ((AzureSecureDataStorage)converter).Clear(TimeToLive);
            Assert.Throws<ArgumentException>(() => converter.Unprotect(old));
            Assert.Equal("new secret", converter.Unprotect(fresh));
        }
    }
}
