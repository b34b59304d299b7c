/*
 * Drives request/response, broadcast and remote document access between two communication services
 * that share the stub broker, because both connection strings name the same endpoint. Background
 * processors are started through Run, and all of them watch one stop event, which Dispose sets
 * before joining their threads. xUnit builds a new instance for each test, so each test gets a
 * fresh entityId and works on queues and sessions of its own. The second server comes from the
 * process-wide viewer container, which is also where the document test finds its
 * IDocumentManagementService.
 */
namespace ReportingAzure.Tests {
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Threading;
    using DevExpress.XtraReports.Web.Azure.WebDocumentViewer;
    using DevExpress.XtraReports.Web.Azure.WebDocumentViewer.Native;
    using DevExpress.XtraReports.Web.Native.ClientControls;
    using DevExpress.XtraReports.Web.WebDocumentViewer;
    using DevExpress.XtraReports.Web.WebDocumentViewer.Native.DataContracts;
    using DevExpress.XtraReports.Web.WebDocumentViewer.Native.Services;
    using Xunit;

    /// <summary>
    /// Two servers in one process on one Service Bus: A is built by hand, B is the host's container.
    /// </summary>
    public class ServiceBusTests : IDisposable {
        /// <summary>
        /// Only the Endpoint part selects the in-memory broker, so any key values work here.
        /// </summary>
        const string ServiceBus = "Endpoint=sb://localhost/;SharedAccessKeyName=test;SharedAccessKey=test";
        static readonly TimeSpan TimeToLive = TimeSpan.FromSeconds(30);
        readonly ManualResetEventSlim stopped = new ManualResetEventSlim();
        readonly List<Thread> threads = new List<Thread>();
        readonly string entityId = Guid.NewGuid().ToString("N");
        readonly IAzureCommunicationService serverA;
        readonly IAzureCommunicationService serverB;

        public ServiceBusTests() {
            serverA = new AzureCommunicationService(new ServiceBusItemsProvider(new AzureConnectionStringProvider(StorageTests.Storage, ServiceBus)));
            // Registers the bus in the container with the same two strings, so serverB resolves
            // onto the broker that serverA uses.
            AzureWebDocumentViewerContainer.UseAzureEnvironment(StorageTests.Storage, ServiceBus);
            serverB = DefaultWebDocumentViewerContainer.Resolve<IAzureCommunicationService>();
        }

        /// <summary>
        /// The event is set before joining so that every stop callback already reports true while
        /// the threads are being waited on.
        /// </summary>
        public void Dispose() {
            stopped.Set();
            threads.ForEach(x => x.Join());
        }

        void Run(Action<Func<bool>> process) {
            // Each processor receives a callback rather than the event itself, and the thread is
            // kept in the list so Dispose can join it.
            var thread = new Thread(() => process(() => stopped.IsSet));
            threads.Add(thread);
            thread.Start();
        }

        static Dictionary<string, TypedAction> Actions(string name, TypedAction action) {
            return new Dictionary<string, TypedAction> { { name, action } };
        }

        [Fact]
        public void RequestIsAnsweredByTheServerThatProcessesTheSession() {
            // serverA serves session requests with an Echo action that prefixes its string
            // argument; serverB sends "hi" and gets "A: hi", so the answer comes from the serving
            // server.
            Run(stop => serverA.ProcessIncomingSessionRequests(entityId, stop, Actions("Echo", new TypedAction(args => "A: " + ActionHelper.Read<string>(args), typeof(string))), new Dictionary<string, TypedAction>()));
            Assert.Equal("A: hi", serverB.Request<string>(entityId, "Echo", JsonSerializer.Stringify("hi"), 10, TimeToLive));
        }

        [Fact]
        public void FailingOrUnknownActionIsAnsweredWithAFault() {
            var actions = new Dictionary<string, TypedAction> {
                { "Fail", new TypedAction(args => { throw new InvalidOperationException("boom"); }, typeof(string)) },
                { "FailSilently", new TypedAction(args => { throw new Exception(""); }, typeof(string)) }
            };
            Run(stop => serverA.ProcessIncomingSessionRequests(entityId, stop, actions, actions));
            // The thrown exception's message comes back to the caller; an empty message is
            // answered as Internal Server Error, and an unknown action's fault names the action.
            Assert.Equal("boom", Assert.ThrowsAny<Exception>(() => serverB.Request<string>(entityId, "Fail", null, 10, TimeToLive)).Message);
            Assert.Equal("Internal Server Error", Assert.ThrowsAny<Exception>(() => serverB.Request<string>(entityId, "FailSilently", null, 10, TimeToLive)).Message);
            Assert.Contains("Missing", Assert.ThrowsAny<Exception>(() => serverB.Request<string>(entityId, "Missing", null, 10, TimeToLive)).Message);
        }

        [Fact]
        public void RequestThatNobodyServesGivesNullAfterTheTimeout() {
            // With no processor on the entity, Request returns null once its one-second wait runs
            // out, instead of throwing.
            Assert.Null(serverB.Request<string>(entityId, "Echo", null, 1, TimeSpan.FromSeconds(1)));
        }

        [Fact]
        public void BroadcastRunsOnEveryServer() {
            // Two signals are needed, so a single Ping run on one server leaves the wait to time
            // out after ten seconds.
            var received = new CountdownEvent(2);
            var actions = Actions("Ping", new TypedAction(args => { received.Signal(); return null; }));
            Run(stop => serverA.ProcessIncomingBroadcastMessages(entityId, stop, actions));
            Run(stop => serverB.ProcessIncomingBroadcastMessages(entityId, stop, actions));
            // The sending server's own processor also receives the broadcast.
            serverB.SendBroadcastMessage(entityId, "Ping", null, TimeToLive);
            Assert.True(received.Wait(TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void DocumentThatAnotherServerRendersIsReachedThroughTheContainer() {
            var renderer = new RenderedDocumentManagementService();
            var document = renderer.StartRendering(entityId);
            document.Pages.Add(Encoding.UTF8.GetBytes("page 1"));
            document.BrickMaps.Add("bricks 1");
            document.ExportStatuses["export"] = "done";
            document.BuildStatus = new DocumentMetadata { DocumentDetails = new GeneratedDocumentDetails { PageCount = 1 } };
            // serverA's document service answers requests for entityId from the renderer, which
            // holds the prepared page, brick map, export status and build status.
            Run(stop => new AzureDocumentManagementService(serverA).ProcessRequests(entityId, renderer, stop));

            // This service comes from the container, not the renderer, so its answers can reach
            // the renderer's data only through the processor running on serverA.
            var documents = DefaultWebDocumentViewerContainer.Resolve<IDocumentManagementService>();
            Assert.IsType<ServiceBusItemsProvider>(DefaultWebDocumentViewerContainer.Resolve<IServiceBusItemsProvider>());
            Assert.Equal("page 1", Encoding.UTF8.GetString(documents.GetPage(entityId, 0)));
            Assert.Equal("bricks 1", documents.GetBrickMap(entityId, 0));
            Assert.Equal(1, documents.GetBuildStatus(entityId).DocumentDetails.PageCount);
            Assert.Equal("done", documents.GetExportStatus(entityId, "export"));
            documents.StopBuild(entityId);
            // StopBuild may take effect after it returns, so the renderer's flag is polled for up
            // to ten seconds.
            Assert.True(SpinWait.SpinUntil(() => document.BuildStopped, TimeSpan.FromSeconds(10)));
            documents.Release(entityId);
            // Release on the container's service ends with the renderer dropping the document.
            Assert.True(SpinWait.SpinUntil(() => !renderer.IsRendering(entityId), TimeSpan.FromSeconds(10)));
        }
    }
}
