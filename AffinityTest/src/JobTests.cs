/*
 * Runs a WorkDispatcher and JobWorker instances end to end against the queue server behind
 * Storage. Each test gets a fresh group name, so it works on queues of its own. Workers start
 * before the dispatcher. The test then sends work, a broadcast or a control message, and collects
 * the workers' callbacks through a BlockingCollection or a ManualResetEvent. Every wait has a
 * timeout, so a lost message fails the test rather than hanging it. Produce writes straight into
 * the dispatcher's queue, for messages the WorkDispatcher API has no method for.
 */
namespace AffinityTest
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using AffinityGrid.Core;
    using Microsoft.Samples.ServiceHosting.StorageClient;
    using Microsoft.VisualStudio.TestTools.UnitTesting;

    /// <summary>
    /// The dispatcher's jobs against the queue server, each in a group of its own with short
    /// intervals so it runs in seconds.
    /// </summary>
    [TestClass]
    public class JobTests
    {
        /// <summary>
        /// Every test and every JobWorker use this one account, so dispatcher and workers meet on
        /// the same queues.
        /// </summary>
        static StorageAccountInfo Storage { get { return AffinityGridTests.DevStorage; } }

        /// <summary>
        /// Appends the first 8 of the 32 hex digits that Guid format "N" gives, such as "broadcast"
        /// plus "3f2a9c01". The group names the queues, so tests and runs never share them.
        /// </summary>
        static string NewGroup(string name)
        {
            return name + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// All polling is every 200 ms. The dispatcher waits 4000 ms once before reading its queue.
        /// ReconfirmInterval of 600000 ms keeps reconfirms out of every test unless a test
        /// overrides it, as StoppedWorkerWorkIsHandedBack does. ReconfirmWaitMS of 1000 is at least
        /// twice the 200 ms poll interval, and RuleTests shows the constructor refuses one below
        /// that.
        /// </summary>
        static WorkDispatcherSettings FastSettings(string group)
        {
            return new WorkDispatcherSettings()
            {
                Group = group,
                StorageAccount = Storage,
                DispatchQueuePollInterval = 200,
                WorkerQueuePollIntervalDuringStartup = 200,
                PostStartupWorkerQueuePollInterval = 200,
                OneTimeDelayBeforeDispatchQueueReadMS = 4000,
                ReconfirmInterval = 600000,
                ReconfirmWaitMS = 1000
            };
        }

        /// <summary>
        /// Waits up to 20 s for each item and stops early at the first timeout. The result can then
        /// hold fewer than count items, so the caller's assertion fails on what did arrive.
        /// </summary>
        static List<string> Take(BlockingCollection<string> events, int count)
        {
            var taken = new List<string>();
            string item;
            while (taken.Count < count && events.TryTake(out item, 20000))
            {
                taken.Add(item);
            }
            return taken;
        }

        static void Produce(string group, string message)
        {
            // Puts a raw message on the group's dispatcher queue, the queue the dispatcher reads,
            // as if it came from outside the dispatcher.
            QueueStorage.Create(Storage).GetQueue(Utility.DispatcherQueueName(group)).PutMessage(new Message(message));
        }

        [TestMethod]
        public void BroadcastReachesEveryWorker()
        {
            string group = NewGroup("broadcast");
            var heard = new BlockingCollection<string>();
            // The fifth constructor argument is the broadcast action; the work and stop actions
            // are left null because this test only broadcasts.
            var w1 = new JobWorker(group, null, null, null, data => heard.Add("w1 " + data));
            var w2 = new JobWorker(group, null, null, null, data => heard.Add("w2 " + data));
            w1.Start();
            w2.Start();
            var dispatcher = new WorkDispatcher(FastSettings(group));
            dispatcher.Start();

            dispatcher.Broadcast("hello");
            // AreEquivalent ignores order, since either worker may hear the broadcast first.
            CollectionAssert.AreEquivalent(new[] { "w1 hello", "w2 hello" }, Take(heard, 2));

            dispatcher.Stop();
            w1.Stop();
            w2.Stop();
        }

        [TestMethod]
        public void StopMessageReachesOnlyTheHolderOfTheType()
        {
            string group = NewGroup("stop");
            var events = new BlockingCollection<string>();
            var w1 = new JobWorker(group, (type, data) => events.Add("w1 work " + type),
                type => events.Add("w1 stop " + type), null, null);
            var w2 = new JobWorker(group, (type, data) => events.Add("w2 work " + type),
                type => events.Add("w2 stop " + type), null, null);
            w1.Start();
            w2.Start();
            var dispatcher = new WorkDispatcher(FastSettings(group));
            dispatcher.Start();
            dispatcher.DispatchWork("a", "data");
            dispatcher.DispatchWork("b", "data");
            // Single picks the one event for type a, whichever worker got it. Substring(0, 2)
            // keeps its "w1" or "w2" prefix, so the expected stop line can name that worker.
            string holder = Take(events, 2).Single(e => e.EndsWith(" work a")).Substring(0, 2);

            Produce(group, Utility.CreateStopWorkMessage("a"));
            CollectionAssert.AreEqual(new[] { holder + " stop a" }, Take(events, 1));
            string extra;
            // Any further event within 3 s, such as a stop for the worker that never held type a,
            // fails the test.
            Assert.IsFalse(events.TryTake(out extra, 3000), "unexpected " + extra);

            dispatcher.Stop();
            w1.Stop();
            w2.Stop();
        }

        [TestMethod]
        public void DiagnosticsPublishCountersAssignmentsAndWorkers()
        {
            string group = NewGroup("diag");
            var gotWork = new ManualResetEvent(false);
            var worker = new JobWorker(group, (type, data) => gotWork.Set(), null, null, null);
            worker.Start();
            var dispatcher = new WorkDispatcher(FastSettings(group));
            dispatcher.Start();
            dispatcher.DispatchWork("d1", "data");
            Assert.IsTrue(gotWork.WaitOne(20000), "work not received");

            // The dispatcher answers on the "<group>-diagnostics" queue. The expected lines are
            // the dispatch counter, the worker's assignment of d1 and the worker's own line from
            // JobWorker.PublishDiagnostics.
            Produce(group, Utility.CreateDiagnosticsMessage());
            var published = new BlockingCollection<string>();
            var diagnostics = QueueStorage.Create(Storage).GetQueue(group + "-diagnostics");
            diagnostics.PollInterval = 100;
            diagnostics.MessageReceived += (sender, e) =>
            {
                // Deleting each message keeps it from showing again after its visibility timeout.
                diagnostics.DeleteMessage(e.Message);
                published.Add(e.Message.ContentAsString());
            };
            diagnostics.StartReceiving();
            var expected = new[] { "WorkDispatched=1", "Worker:Id=" + worker.Id + ";WorkType=d1", "Diagnostics from " + worker.Id };
            var seen = new HashSet<string>();
            string line;
            // Reads until all three expected lines are seen, or 20 s pass with no message. Other
            // lines may arrive too, hence IsSubsetOf rather than an exact match.
            while (!expected.All(seen.Contains) && published.TryTake(out line, 20000))
            {
                seen.Add(line);
            }
            diagnostics.StopReceiving();
            CollectionAssert.IsSubsetOf(expected, seen.ToList());

            dispatcher.Stop();
            worker.Stop();
        }

        [TestMethod]
        public void RebindToRestartedDispatcher()
        {
            string group = NewGroup("rebind");
            var work = new BlockingCollection<string>();
            var stoppedAll = new ManualResetEvent(false);
            // The fourth argument, the stop-all-work action, signals stoppedAll; the assertion
            // below treats that as the worker having rebound.
            var worker = new JobWorker(group, (type, data) => work.Add(data), null,
                () => stoppedAll.Set(), null);
            worker.Start();

            var first = new WorkDispatcher(FastSettings(group));
            first.Start();
            first.DispatchWork("type1", "from first");
            string received;
            Assert.IsTrue(work.TryTake(out received, 20000), "work from the first dispatcher not received");
            Assert.AreEqual("from first", received);
            // The first dispatcher stops only after its work is confirmed, so the worker is bound
            // to it when the second one starts.
            first.Stop();

            // The reconfirm is far away, so only the worker's pings tell the new instance of it.
            var second = new WorkDispatcher(FastSettings(group));
            second.Start();
            Assert.IsTrue(stoppedAll.WaitOne(20000), "worker did not rebind to the new dispatcher");
            second.DispatchWork("type1", "from second");
            // This wait is longer than the 20 s used elsewhere.
            Assert.IsTrue(work.TryTake(out received, 45000), "work from the new dispatcher not received");
            Assert.AreEqual("from second", received);

            second.Stop();
            worker.Stop();
        }

        [TestMethod]
        public void StoppedWorkerWorkIsHandedBack()
        {
            string group = NewGroup("stopped");
            var reassigned = new BlockingCollection<string>();
            var settings = FastSettings(group);
            // A 2000 ms reconfirm lets the dispatcher check its workers within the test's waits.
            // The Callback adds each handed-back work type to reassigned.
            settings.ReconfirmInterval = 2000;
            settings.Callback = new DispatcherCallback(types => types.ForEach(reassigned.Add));
            var gotWork = new ManualResetEvent(false);
            var worker = new JobWorker(group, (type, data) => gotWork.Set(), null, null, null);
            worker.Start();
            var dispatcher = new WorkDispatcher(settings);
            dispatcher.Start();

            dispatcher.DispatchWork("held", "data");
            Assert.IsTrue(gotWork.WaitOne(20000), "work not received");
            // Stopping the worker after it has taken "held" leaves that type assigned to a worker
            // that no longer answers.
            worker.Stop();

            string workType;
            Assert.IsTrue(reassigned.TryTake(out workType, 20000), "stopped worker's work not handed back");
            Assert.AreEqual("held", workType);
            dispatcher.Stop();
        }
    }

    /// <summary>
    /// Pings twice a second, so a dispatcher hears from it between reconfirms, and publishes its
    /// id as its diagnostics.
    /// </summary>
    public class JobWorker : TestWorker
    {
        public JobWorker(string group, Action<string, string> doWorkAction, Action<string> stopWorkAction,
            Action stopAllWorkAction, Action<string> doBroadcastAction)
            : base(group, AffinityGridTests.DevStorage, doWorkAction, stopWorkAction, stopAllWorkAction, doBroadcastAction)
        {
        }

        /// <summary>
        /// A ping every 500 ms, against the 600000 ms reconfirm that FastSettings uses.
        /// </summary>
        protected override int PingInterval { get { return 500; } }

        protected override void PublishDiagnostics()
        {
            // DiagnosticsPublishCountersAssignmentsAndWorkers waits for exactly this line.
            WriteDiagnostic("Diagnostics from " + Id);
        }
    }
}
