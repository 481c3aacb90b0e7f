/*
 * Checks what can be checked without a queue server. These are the WorkDispatcher constructor's
 * refusal of incomplete settings, its refusal of work before Start, and the
 * BasicAffinityRoundRobin strategy driven by hand through FakeProxy workers. The strategy tests
 * call WorkerAdded, FindNext, WorkerRemoved and StopWork directly, in the order a dispatcher
 * would, and trace which worker holds which type. A last test shows that Clone gives settings a
 * distribution strategy of their own.
 */
namespace AffinityTest
{
    using System;
    using System.Linq;
    using AffinityGrid.Core;
    using Microsoft.VisualStudio.TestTools.UnitTesting;

    /// <summary>
    /// The rules the jobs rest on that need no queue server: settings checks, the dispatcher's
    /// guards and the distribution strategy.
    /// </summary>
    [TestClass]
    public class RuleTests
    {
        /// <summary>
        /// A group and an account are all the settings need to pass the constructor's checks; each
        /// check below breaks one field of a fresh copy.
        /// </summary>
        static WorkDispatcherSettings ValidSettings()
        {
            return new WorkDispatcherSettings() { Group = "guards", StorageAccount = AffinityGridTests.DevStorage };
        }

        [TestMethod]
        public void DispatcherRefusesIncompleteSettings()
        {
            var settings = ValidSettings();
            settings.Group = null;
            // ParamName names the settings property at fault, not the constructor parameter.
            Assert.AreEqual("Group", Assert.ThrowsExactly<ArgumentNullException>(() => new WorkDispatcher(settings)).ParamName);

            settings = ValidSettings();
            settings.StorageAccount = null;
            Assert.AreEqual("StorageAccount", Assert.ThrowsExactly<ArgumentNullException>(() => new WorkDispatcher(settings)).ParamName);

            settings = ValidSettings();
            settings.DistributionStrategy = null;
            Assert.AreEqual("DistributionStrategy", Assert.ThrowsExactly<ArgumentNullException>(() => new WorkDispatcher(settings)).ParamName);

            settings = ValidSettings();
            // With a poll interval p, a wait of 2p - 1 is refused, so the wait must cover about
            // two polls.
            settings.ReconfirmWaitMS = settings.PostStartupWorkerQueuePollInterval * 2 - 1;
            Assert.ThrowsExactly<ArgumentException>(() => new WorkDispatcher(settings));
        }

        [TestMethod]
        public void DispatcherRefusesWorkBeforeStart()
        {
            var dispatcher = new WorkDispatcher(ValidSettings());
            // ThrowsExactly<Exception> expects the base Exception type itself, not a subclass.
            Assert.ThrowsExactly<Exception>(() => dispatcher.DispatchWork("type1", "data"));
            Assert.ThrowsExactly<Exception>(() => dispatcher.Broadcast("data"));
        }

        [TestMethod]
        public void NewTypesGoToFreeWorkersThenRoundRobinAndStay()
        {
            var strategy = new BasicAffinityRoundRobin();
            var w1 = new FakeProxy("w1");
            var w2 = new FakeProxy("w2");
            strategy.WorkerAdded(w1);
            strategy.WorkerAdded(w2);

            // With no types held yet, new types alternate between the workers: a to w1, b to w2, c
            // to w1, d to w2.
            Assert.AreSame(w1, strategy.FindNext("a"));
            Assert.AreSame(w2, strategy.FindNext("b"));
            Assert.AreSame(w1, strategy.FindNext("c"));
            Assert.AreSame(w2, strategy.FindNext("d"));
            // A type stays with its worker, whatever round robin would give next.
            Assert.AreSame(w2, strategy.FindNext("b"));
        }

        [TestMethod]
        public void RemovedWorkersAndStoppedTypesReleaseTheirWork()
        {
            var strategy = new BasicAffinityRoundRobin();
            var w1 = new FakeProxy("w1");
            var w2 = new FakeProxy("w2");
            strategy.WorkerAdded(w1);
            strategy.WorkerAdded(w2);
            strategy.FindNext("a");
            strategy.FindNext("b");
            strategy.FindNext("c");

            // After a to w1, b to w2 and c to w1, removing w1 returns the types it held, a and c.
            // Type a then goes to w2, the only worker left.
            CollectionAssert.AreEquivalent(new[] { "a", "c" }, strategy.WorkerRemoved("w1").ToList());
            Assert.AreSame(w2, strategy.FindNext("a"));

            // StopWork returns the workers holding b, here only w2, and releases the type, so a
            // second call finds nobody.
            CollectionAssert.AreEqual(new[] { w2 }, strategy.StopWork("b").ToList());
            Assert.AreEqual(0, strategy.StopWork("b").Count());
        }

        [TestMethod]
        public void ClonedSettingsDoNotShareDistributionState()
        {
            var settings = new WorkDispatcherSettings();
            // Adding a worker to the clone's strategy leaves the original without workers, where
            // FindNext returns null.
            var clone = (WorkDispatcherSettings)settings.Clone();
            var worker = new FakeProxy("w1");
            clone.DistributionStrategy.WorkerAdded(worker);

            Assert.AreSame(worker, clone.DistributionStrategy.FindNext("x"));
            Assert.IsNull(settings.DistributionStrategy.FindNext("x"));
        }

        /// <summary>
        /// Stands in for a worker by Id alone; StopWork and Dispatch do nothing, since the strategy
        /// only tracks proxies.
        /// </summary>
        class FakeProxy : IWorkerProxy
        {
            public FakeProxy(string id)
            {
                Id = id;
            }

            public string Id { get; private set; }

            public void StopWork(string workType)
            {
            }

            public void Dispatch(string workMessage)
            {
            }
        }
    }
}
