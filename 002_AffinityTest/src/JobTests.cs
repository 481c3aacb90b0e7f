namespace AffinityTest
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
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
        static StorageAccountInfo Storage { get { return AffinityGridTests.DevStorage; } }

        static string NewGroup(string name)
        {
            return name + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        static WorkDispatcherSettings FastSettings(string group)
        {
            return new WorkDispatcherSettings()
            {
                Group = group,
                StorageAccount = Storage,
                DispatchQueuePollInterval = 200,
                WorkerQueuePollIntervalDuringStartup = 200,
                PostStartupWorkerQueuePollInterval = 200,
                OneTimeDelayBeforeDispatchQueueReadMS = 3000,
                ReconfirmInterval = 600000,
                ReconfirmWaitMS = 1000
            };
        }

        [TestMethod]
        public void RebindToRestartedDispatcher()
        {
            string group = NewGroup("rebind");
            var work = new BlockingCollection<string>();
            var stoppedAll = new ManualResetEvent(false);
            var worker = new PingingWorker(group, (type, data) => work.Add(data), null,
                () => stoppedAll.Set(), null);
            worker.Start();

            var first = new WorkDispatcher(FastSettings(group));
            first.Start();
            first.DispatchWork("type1", "from first");
            string received;
            Assert.IsTrue(work.TryTake(out received, 20000), "work from the first dispatcher not received");
            Assert.AreEqual("from first", received);
            first.Stop();

            // The reconfirm is far away, so only the worker's pings tell the new instance of it.
            var second = new WorkDispatcher(FastSettings(group));
            second.Start();
            Assert.IsTrue(stoppedAll.WaitOne(20000), "worker did not rebind to the new dispatcher");
            second.DispatchWork("type1", "from second");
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
            settings.ReconfirmInterval = 2000;
            settings.Callback = new DispatcherCallback(types => types.ForEach(reassigned.Add));
            var gotWork = new ManualResetEvent(false);
            var worker = new PingingWorker(group, (type, data) => gotWork.Set(), null, null, null);
            worker.Start();
            var dispatcher = new WorkDispatcher(settings);
            dispatcher.Start();

            dispatcher.DispatchWork("held", "data");
            Assert.IsTrue(gotWork.WaitOne(20000), "work not received");
            worker.Stop();

            string workType;
            Assert.IsTrue(reassigned.TryTake(out workType, 20000), "stopped worker's work not handed back");
            Assert.AreEqual("held", workType);
            dispatcher.Stop();
        }
    }

    /// <summary>
    /// Pings twice a second, so a dispatcher hears from it between reconfirms.
    /// </summary>
    public class PingingWorker : TestWorker
    {
        public PingingWorker(string group, Action<string, string> doWorkAction, Action<string> stopWorkAction,
            Action stopAllWorkAction, Action<string> doBroadcastAction)
            : base(group, AffinityGridTests.DevStorage, doWorkAction, stopWorkAction, stopAllWorkAction, doBroadcastAction)
        {
        }

        protected override int PingInterval { get { return 500; } }
    }
}
