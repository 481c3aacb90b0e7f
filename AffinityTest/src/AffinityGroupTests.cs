/*
 * Integration tests run a WorkDispatcher and several TestWorker instances against local
 * development storage for a named group. Each test detects delivered work through ManualResetEvent
 * signals that the worker callbacks set. RoundRobin puts three messages on the group's dispatcher
 * queue for three workers. Cleanup checks that the receive queue of a worker that has gone is
 * removed. WorkReassignment stops a worker and expects the dispatcher callback to re-dispatch that
 * worker's work to a new one. When its checks pass, each test ends with CleanupGroup, which runs a
 * dispatcher for the group for 30 seconds.
 */
namespace AffinityTest
{
    using System;
    using System.Collections.Generic;
    using Microsoft.VisualStudio.TestTools.UnitTesting;
    using System.Threading;
    using Microsoft.Samples.ServiceHosting.StorageClient;
    using AffinityGrid.Core;


    [TestClass]
    public class AffinityGridTests
    {
        private TestContext testContextInstance;

        public AffinityGridTests()
        {
            // Detail tracing is set in the constructor, so it is in effect before a test method
            // creates any dispatcher or worker.
            Utility.TraceLevel = TraceLevel.Detail;
        }

        /// <summary>
        ///Gets or sets the test context which provides
        ///information about and functionality for the current test run.
        ///</summary>
        public TestContext TestContext
        {
            get
            {
                return testContextInstance;
            }
            set
            {
                testContextInstance = value;
            }
        }

        [TestMethod]
        public void RoundRobin()
        {
            string group = "testing";

            WorkDispatcherSettings settings = new WorkDispatcherSettings()
            {
                Group = group,
                StorageAccount = DevStorage
            };

            WorkDispatcher dispatcher = new WorkDispatcher(settings);
            dispatcher.Start();

            ManualResetEvent e1 = new ManualResetEvent(false);
            ManualResetEvent e2 = new ManualResetEvent(false);
            ManualResetEvent e3 = new ManualResetEvent(false);
            
            // Each worker signals only its own event, so all three events end up set only if every
            // worker received at least one of the three messages.
            TestWorker w1 = new TestWorker(settings.Group, settings.StorageAccount,
                (string type, string data) => { e1.Set(); });

            TestWorker w2 = new TestWorker(settings.Group, settings.StorageAccount,
                (string type, string data) => { e2.Set(); });

            TestWorker w3 = new TestWorker(settings.Group, settings.StorageAccount,
                (string type, string data) => { e3.Set(); });

            w1.Start();
            w2.Start();
            w3.Start();

            // A separate QueueStorage client writes straight to the group's dispatcher queue,
            // named by Utility.DispatcherQueueName, instead of going through DispatchWork.
            QueueStorage qs = QueueStorage.Create(settings.StorageAccount);
            qs.RetryPolicy = Utility.RetryPolicy;

            string dispatchQueueName = Utility.DispatcherQueueName(settings.Group);
            MessageQueue dispatchQueue = qs.GetQueue(dispatchQueueName);

            string m1 = Utility.CreateWorkMessage("type1", "some data");
            string m2 = Utility.CreateWorkMessage("type2", "some data");
            string m3 = Utility.CreateWorkMessage("type3", "some data");
            Message msg1 = new Message(m1);
            Message msg2 = new Message(m2);
            Message msg3 = new Message(m3);

            dispatchQueue.PutMessage(msg1);
            dispatchQueue.PutMessage(msg2);
            dispatchQueue.PutMessage(msg3);

            // The waits run one after another, each for up to 30 s, so a failing run can take up
            // to 90 s; a wait on an event that is already set returns at once.
            bool rec1 = e1.WaitOne(30 * 1000);
            bool rec2 = e2.WaitOne(30 * 1000);
            bool rec3 = e3.WaitOne(30 * 1000);

            // The dispatcher is stopped before the workers so no further work is handed to a
            // stopping worker. All stop before the check, so a failed check leaves none polling.
            dispatcher.Stop();
            w1.Stop();
            w2.Stop();
            w3.Stop();

            if (rec1 && rec2 && rec3)
            {
                /* Received */
            }
            else
            {
                Assert.Fail("Round robin work distribution did not appear to work");
            }

            CleanupGroup(group);

        }

        public static StorageAccountInfo DevStorage
        {
            get
            {
                return new StorageAccountInfo(new Uri("http://127.0.0.1:10001/"), true,
                        "devstoreaccount1", "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==");
            }
        }

        [TestMethod]
        public void Cleanup()
        {
            string group = "cleanuptest";

            // A worker that is started and stopped at once leaves its receive queue in storage
            // with no live worker behind it; the final check expects the dispatcher to have
            // deleted that queue.
            TestWorker extraWorker = new TestWorker(group, DevStorage,
                (string type, string data) => { });
            extraWorker.Start();
            extraWorker.Stop();

            extraWorker.DispQueue.DeleteQueue();

            int storageActionDelay = 10000;
            int reconfirmInterval = 20000;
            int reconfirmWait = 10000;

            WorkDispatcherSettings settings = new WorkDispatcherSettings()
            {
                Group = group,
                StorageAccount = DevStorage,
                OneTimeDelayBeforeDispatchQueueReadMS = storageActionDelay,
                PostStartupWorkerQueuePollInterval = 5000,
                ReconfirmWaitMS = reconfirmWait,
                ReconfirmInterval = reconfirmInterval
            };

            WorkDispatcher dispatcher = new WorkDispatcher(settings);

            ManualResetEvent workDone = new ManualResetEvent(false);

            TestWorker worker = new TestWorker(group, DevStorage,
                (string type, string data) => { workDone.Set(); });

            worker.Start();

            dispatcher.Start();

            // Sleeps 10000 + 20000 + 10000 = 40000 ms, covering the start delay, one reconfirm
            // interval and its reconfirm wait, so the stale queue can be handled before work is
            // dispatched.
            Thread.Sleep(storageActionDelay + reconfirmInterval + reconfirmWait);

            dispatcher.DispatchWork("type1", "some data");

            // Waits up to 40 s for the one live worker to receive type1.
            bool rec1 = workDone.WaitOne(40 * 1000);
            dispatcher.Stop();
            worker.Stop();
            if (!rec1) { Assert.Fail("Worker message not processed in time"); }

            if (extraWorker.MyQueue.DoesQueueExist())
            {
                Assert.Fail(string.Format("Old work queue with Id {0} not deleted", extraWorker.MyQueue.Name));
            }

            CleanupGroup(group);
        }


        [TestMethod]
        public void WorkReassignment()
        {
            string group = "reassignment";

            ManualResetEvent workerSig = new ManualResetEvent(false);
            string workType1Data = null;

            TestWorker w1 = new TestWorker(group, DevStorage,
                (string workType, string data) => { workType1Data = data; workerSig.Set(); });

            int storageActionDelay = 2000;
            int reconfirmInterval = 20000;
            int reconfirmWait = 10000;

            // The variable is declared before the settings because the callback lambda captures it
            // and reads it only when called, so it must be assigned before the dispatcher can
            // invoke the callback.
            WorkDispatcher dispatcher = null;

            WorkDispatcherSettings wdSettings = new WorkDispatcherSettings()
            {
                Group = group,
                StorageAccount = DevStorage,
                OneTimeDelayBeforeDispatchQueueReadMS = storageActionDelay,
                PostStartupWorkerQueuePollInterval = 1000,
                ReconfirmWaitMS = reconfirmWait,
                ReconfirmInterval = reconfirmInterval,
                Callback = new DispatcherCallback((List<string> workToReassign) =>
                {
                    // Each work type that the dispatcher hands back is dispatched again with
                    // data2, which is the payload w2 must receive.
                    foreach (string workType in workToReassign)
                    {
                        dispatcher.DispatchWork(workType, "data2");
                    }

                })
            };

            dispatcher = new WorkDispatcher(wdSettings);
            dispatcher.Start();

            w1.Start();

            string data1 = "data1";
            dispatcher.DispatchWork("workType1", data1);
            // The work is first read one dispatch poll (5000 ms) after the start delay, and the
            // worker polls every second. A timeout leaves workType1Data null, so the check fails.
            workerSig.WaitOne(storageActionDelay + 10000);

            Assert.AreEqual(data1, workType1Data);

            // Stop worker, queue remains
            w1.Stop();
            // Resetting the event means the next wait can be satisfied only by w2's callback.
            workerSig.Reset();

            // w2's callback overwrites data1, the local that held the first payload, with whatever
            // data it receives.
            TestWorker w2 = new TestWorker(group, DevStorage,
                (string newWorkType, string newData) => { data1 = newData; workerSig.Set(); });

            w2.Start();

            // Dispatcher should see that worker group has changed, remove 
            // reconfirm block, get base and reconfirm list, and call callback
            // and distribute work using round robin
            workerSig.WaitOne(60 * 1000);
            w2.Stop();
            dispatcher.Stop();

            // This passes only if w2 received the re-dispatched data2; if the 60 s wait timed out,
            // data1 still holds "data1".
            Assert.AreEqual(data1, "data2");

            CleanupGroup(group);

        }


        /// <summary>
        /// Starts a dispatcher for the group with a 20 s reconfirm interval and keeps it running
        /// for 30 s, longer than one interval, before stopping it, so every call costs at least 30
        /// s.
        /// </summary>
        public static void CleanupGroup(string group)
        {
            WorkDispatcherSettings settings = new WorkDispatcherSettings()
            {
                StorageAccount = DevStorage,
                Group = group,
                ReconfirmInterval = 20 * 1000
            };

            WorkDispatcher d = new WorkDispatcher(settings);
            d.Start();

            Thread.Sleep(30 * 1000);

            d.Stop();
        }

    }



    /// <summary>
    /// Adapts a lambda to IDispatcherCallback; when the action is null, WorkToReassign does
    /// nothing.
    /// </summary>
    public class DispatcherCallback : IDispatcherCallback
    {
        private Action<List<string>> _callbackAction = null;

        public DispatcherCallback(Action<List<string>> callbackAction)
        {
            _callbackAction = callbackAction;
        }

        public void WorkToReassign(List<string> workToReassign)
        {
            if (_callbackAction != null)
            {
                _callbackAction(workToReassign);
            }
        }
    }


}
