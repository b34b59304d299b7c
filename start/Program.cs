// The start: does the host's part and no more. It sets the plug-in up, takes the registered
// services from the host's containers and makes one round trip through each.
// Usage: Start [storage connection string [Service Bus connection string]]
namespace ReportingAzure.Start {
    using System;
    using System.IO;
    using System.Text;
    using System.Threading;
    using DevExpress.XtraReports.UI;
    using DevExpress.XtraReports.Web.Azure.ReportDesigner;
    using DevExpress.XtraReports.Web.Azure.WebDocumentViewer;
    using DevExpress.XtraReports.Web.Azure.WebDocumentViewer.Native;
    using DevExpress.XtraReports.Web.ClientControls;
    using DevExpress.XtraReports.Web.Native.ClientControls;
    using DevExpress.XtraReports.Web.WebDocumentViewer;
    using DevExpress.XtraReports.Web.WebDocumentViewer.Native;
    using DevExpress.XtraReports.Web.WebDocumentViewer.Native.DataContracts;
    using DevExpress.XtraReports.Web.WebDocumentViewer.Native.Services;

    /// <summary>
    /// Uses the local storage emulator unless a storage connection string is given. A second
    /// argument switches from the designer setup to the document viewer setup with Service Bus, and
    /// only that setup runs the Service Bus round trip.
    /// </summary>
    static class Program {
        static void Main(string[] args) {
            var storage = args.Length > 0 ? args[0] : "UseDevelopmentStorage=true";
            var serviceBus = args.Length > 1 ? args[1] : null;
            // Only one of the two environments is set up, and the services that the later Resolve
            // calls return depend on what that setup registered.
            if(serviceBus == null) {
                AzureReportDesignerContainer.UseAzureEnvironment(storage);
            } else {
                AzureWebDocumentViewerContainer.UseAzureEnvironment(storage, serviceBus);
            }

            var reports = DefaultWebDocumentViewerContainer.Resolve<IReportStorage>();
            // A fresh GUID on each run keeps this round trip from reading a report saved by an
            // earlier run.
            var reportId = Guid.NewGuid().ToString("N");
            reports.Save(reportId, new ReportInfo(new XtraReport { Name = "Sales" }, new ReportMetadata { ReportUrl = "reports/sales" }));
            var report = reports.Get(reportId);
            Console.WriteLine("Report {0}: layout '{1}', URL '{2}'", reportId, report.Report.Name, report.Metadata.ReportUrl);

            var documents = DefaultWebDocumentViewerContainer.Resolve<IDocumentPersistentStorage>();
            // CreateNew takes the metadata as a stream of JSON and returns the new document's id.
            var documentId = documents.CreateNew(ToStream(new DocumentMetadata()));
            documents.SavePage(documentId, 0, new MemoryStream(Encoding.UTF8.GetBytes("page 1")));
            // The metadata marks the document as finished with one page, matching the single page
            // saved above.
            documents.SetMetadata(documentId, ToStream(new DocumentMetadata { Finished = true, DocumentDetails = new GeneratedDocumentDetails { PageCount = 1 } }));
            var metadata = new MemoryStream();
            var page = new MemoryStream();
            // Both reads write into the given streams. Their bool results are not checked, so a
            // missing item prints as empty text.
            documents.TryGetMetadata(documentId, metadata);
            documents.TryGetPage(documentId, 0, page);
            Console.WriteLine("Document {0}: metadata {1}, page 0 '{2}'", documentId, Encoding.UTF8.GetString(metadata.ToArray()), Encoding.UTF8.GetString(page.ToArray()));

            // The secure-data converter is checked only in the designer setup, and the run ends
            // there.
            if(serviceBus == null) {
                var converter = DefaultWebDocumentViewerContainer.Resolve<ISecureDataConverter>();
                var protectedId = converter.Protect("secret");
                Console.WriteLine("Protected value: id {0}, unprotected '{1}'", protectedId, converter.Unprotect(protectedId));
                return;
            }
            var renderer = new RenderedDocumentManagementService();
            // This page text differs from the stored page, so the printed value shows which path
            // answered.
            renderer.StartRendering(documentId).Pages.Add(Encoding.UTF8.GetBytes("rendered page 1"));
            var documentManagement = DefaultWebDocumentViewerContainer.Resolve<IDocumentManagementService>();
            var stopped = new ManualResetEventSlim();
            // The cast expects the Azure viewer setup to have registered
            // AzureDocumentManagementService. The thread answers this document's requests until
            // stopped is set, polling once a second.
            var processing = new Thread(() => ((AzureDocumentManagementService)documentManagement).ProcessRequests(documentId, renderer, () => stopped.IsSet));
            processing.Start();
            // GetPage sends a request in the document's session and blocks until the processing
            // thread sends the reply.
            Console.WriteLine("Page 0 of document {0} through Service Bus: '{1}'", documentId, Encoding.UTF8.GetString(documentManagement.GetPage(documentId, 0)));
            // Setting the event lets the loop end after its current one-second receive, and Join
            // waits for the sessions to close.
            stopped.Set();
            processing.Join();
        }

        static Stream ToStream(object value) {
            var stream = new MemoryStream();
            ActionHelper.Write(value, stream);
            // The writer leaves the stream at its end, so rewinding lets a reader start at the
            // first byte of the JSON.
            stream.Position = 0;
            return stream;
        }
    }
}
