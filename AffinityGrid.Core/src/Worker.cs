/*
 * An abstract worker that takes part in a group through storage queues. Start builds the queues,
 * starts polling its own receive queue, tells the dispatcher its id and starts a one-shot ping
 * timer. Each incoming message is read, deleted and routed by its header to confirm, work,
 * broadcast, stop, stop-all, rebind or diagnostics handling; subclasses supply the actual work.
 * The first confirm fixes the dispatcher instance id that later pings carry. A different id
 * arriving later in a confirm or rebind message clears all work and reports the rebound.
 */
#region
using System;
using Microsoft.Samples.ServiceHosting.StorageClient;
using System.Timers;
#endregion

namespace AffinityGrid.Core
{
    public abstract class Worker
    {
        public string Group { get; private set; }
        public string Id { get; private set; }
        protected MessageQueue ReceiveQueue { get { return _receiveQueue; } }
        protected MessageQueue DispatcherQueue { get { return _dispatcherQueue; } }
        protected MessageQueue DiagnosticsQueue { get { return _diagnosticsQueue; } }
        /// <summary>
        /// Milliseconds between polls of the receive queue; InitStorage applies it when it first
        /// creates the queue.
        /// </summary>
        protected virtual int ReceivePollingInterval { get { return 5000; } }
        //Default to five minutes (300,000 milliseconds)
        protected virtual int PingInterval { get { return 300000; } }

        StorageAccountInfo _storageAccount;

        MessageQueue _dispatcherQueue;
        MessageQueue _receiveQueue;
        MessageQueue _diagnosticsQueue;

        /// <summary>
        /// Besides scheduling pings, this timer is the lock object that guards _stopped.
        /// </summary>
        Timer _pingTimer;
        bool _stopped;
        /// <summary>
        /// Stays null until the first confirm message arrives, and pings are skipped while it is
        /// null.
        /// </summary>
        string _dispatcherInstanceId;

        protected abstract void StopWork(string workType);
        protected abstract void StopAllWork();
        protected abstract void DoWork(string workType, string data);
        public abstract void DoBroadcast(string data);

        public Worker(string group, StorageAccountInfo storageAccount)
        {
            // A new guid for each instance, so each Worker object gets its own receive queue, and
            // a new object never reuses an earlier one.
            this.Id = Guid.NewGuid().ToString();
            this.Group = group;
            _storageAccount = storageAccount;

            _pingTimer = new Timer();
            // One-shot ticks: the handler restarts the timer itself, so ticks never overlap.
            // PingInterval is read here in the base constructor, so an override must not depend on
            // subclass fields.
            _pingTimer.AutoReset = false;
            _pingTimer.Interval = PingInterval;
            _pingTimer.Elapsed += new ElapsedEventHandler(PingTimer_Elapsed);
        }

        public virtual void Start()
        {
            // Must run first, because StartReceiveQueue and NotifyDispatcher both use the queues
            // it sets up.
            InitStorage();
            StartReceiveQueue();
            NotifyDispatcher(Utility.CreateWorkerNotification(this.Id));
            lock (_pingTimer)
            {
                _stopped = false;
                _pingTimer.Start();
            }
        }

        protected virtual void StartReceiveQueue()
        {
            _receiveQueue.StartReceiving();
        }

        protected virtual void InitStorage()
        {
            // The null check means a later Start reuses the existing queues and does not subscribe
            // the handler a second time.
            if (_receiveQueue == null)
            {
                var queueStorage = QueueStorage.Create(_storageAccount);
                queueStorage.RetryPolicy = Utility.RetryPolicy;

                // For group "g" the shared queue is "g-disp-worker" and this worker's own queue is
                // "g-worker-<Id>". WorkerProxy builds the same name from the worker's id.
                var dispatcherQueueName = Utility.DispatcherWorkerQueueName(this.Group);
                _dispatcherQueue = queueStorage.GetQueue(dispatcherQueueName);
                _dispatcherQueue.CreateQueue();

                var queueName = Utility.WorkerQueueName(this.Group, Id);
                _receiveQueue = queueStorage.GetQueue(queueName);
                _receiveQueue.CreateQueue();
                _receiveQueue.PollInterval = ReceivePollingInterval;
                _receiveQueue.MessageReceived += ReceiveQueueMessageReceived;

                var diagnosticsQueueName = Utility.DiagnosticsQueueName(this.Group);
                _diagnosticsQueue = queueStorage.GetQueue(diagnosticsQueueName);
                _diagnosticsQueue.CreateQueue();
            }
        }

        /// <summary>
        /// Stops pinging and polling, but the queues remain.
        /// </summary>
        public virtual void Stop()
        {
            // Under the lock, so a tick running now does not restart the timer after it.
            lock (_pingTimer)
            {
                _stopped = true;
                _pingTimer.Stop();
            }
            if (_receiveQueue != null)
            {
                _receiveQueue.StopReceiving();
            }
        }

        void PingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (_dispatcherInstanceId != null)
                {
                    var msgString = Utility.CreateWorkerPing(Id, _dispatcherInstanceId);
                    NotifyDispatcher(msgString);
                }
            }
            finally
            {
                // Restarted in finally so a failed ping does not end pinging, unless Stop was called.
                lock (_pingTimer)
                {
                    if (!_stopped)
                    {
                        _pingTimer.Start();
                    }
                }
            }
        }

        /// <summary>
        /// The message is deleted before it is handled, so a handler that throws loses the message
        /// rather than seeing it again. The exception is logged and not rethrown.
        /// </summary>
        protected void ReceiveQueueMessageReceived(object sender, MessageReceivedEventArgs e)
        {
            var msgString = e.Message.ContentAsString();
            ReceiveQueue.DeleteMessage(e.Message);
            Utility.Log(TraceLevel.Debug, () => "Worker Received " + msgString);

            try
            {
                string data = null;
                // The split is at the first colon. For example, "work:orders:payload" gives header
                // "work" and data "orders:payload", and ParseWorkMessage then gives type "orders"
                // and data "payload". A message with no colon, or one that starts with a colon,
                // throws and is logged. Unknown headers fall through and are ignored.
                var header = Utility.ParseHeader(msgString, out data);
                if (header == Utility.MSG_HEADER_CONFIRM_WORKER)
                {
                    string who = null, guid = null;
                    Utility.ParseWorkerAndInstanceId(data, out who, out guid);
                    if (_dispatcherInstanceId == null)
                    {
                        _dispatcherInstanceId = guid;
                    }
                    else
                    {
                        if (_dispatcherInstanceId != guid)
                        {
                            RebindTo(guid);
                        }
                    }
                    // The confirm is sent back to the dispatcher unchanged, including when a
                    // rebind has just happened.
                    NotifyDispatcher(msgString);
                }
                else if (header == Utility.MSG_HEADER_WORK)
                {
                    string type = null, workMsg = null;
                    Utility.ParseWorkMessage(data, out type, out workMsg);
                    DoWork(type, workMsg);
                }
                else if (header == Utility.MSG_HEADER_BROADCAST)
                {
                    DoBroadcast(data);
                }
                else if (header == Utility.MSG_HEADER_STOP_WORK)
                {
                    // The stop message is "stop:<type>:", so data is "<type>:" and the work type
                    // is the text before that colon.
                    var workType = Utility.GetWorkType(data);
                    StopWork(workType);
                }
                else if (header == Utility.MSG_HEADER_STOP_ALL_WORK)
                {
                    StopAllWork();
                }
                else if (header == Utility.MSG_HEADER_REBIND)
                {
                    string who = null, guid = null;
                    Utility.ParseWorkerAndInstanceId(data, out who, out guid);
                    // A rebind to the instance already held is ignored.
                    if (_dispatcherInstanceId != guid)
                    {
                        RebindTo(guid);
                    }
                }
                else if (header == Utility.MSG_HEADER_DIAGNOSTICS)
                {
                    PublishDiagnostics();
                }
            }
            catch (Exception exception)
            {
                Utility.Log(TraceLevel.Error, () => "Error processing dispatcher message");
                Utility.Log(TraceLevel.Error, () => exception.Message);
                Utility.Log(TraceLevel.Error, () => exception.StackTrace);
            }
        }

        void RebindTo(string instanceId)
        {
            // The id is set before the work is cleared, so any ping sent from here on carries the
            // new instance.
            _dispatcherInstanceId = instanceId;
            StopAllWork();  //Clear out whatever we're currently doing
            var msgString = Utility.CreateReboundMessage(this.Id, _dispatcherInstanceId);
            NotifyDispatcher(msgString);
        }

        /// <summary>
        /// Failures to put the message are logged and swallowed, so callers such as Start and the
        /// ping tick carry on. The debug line is written either way.
        /// </summary>
        protected virtual void NotifyDispatcher(string message)
        {
            try
            {
                var msg = new Message(message);
                DispatcherQueue.PutMessage(msg);
            }
            catch (Exception ex)
            {
                Utility.Log(TraceLevel.Error, () => "Error dispatching notificaiton " + Id);
                Utility.Log(TraceLevel.Error, () => ex.Message);
                Utility.Log(TraceLevel.Error, () => ex.StackTrace);
            }
            Utility.Log(TraceLevel.Debug, () => "Worker NotifyDispatcher " + message);
        }

        /// <summary>
        /// Unlike NotifyDispatcher, this lets put failures reach the caller. It needs InitStorage
        /// to have run, or DiagnosticsQueue is null.
        /// </summary>
        public virtual void WriteDiagnostic(string message)
        {
            var msg = new Message(message);
            DiagnosticsQueue.PutMessage(msg);
        }

        /// <summary>
        /// Put the diagnostics in the diagnostics queue, and subclasses can set this up
        /// to periodically publish diagnostics based on a timer or some other way to explicity do it
        /// </summary>
        protected virtual void PublishDiagnostics()
        {
        }
    }
}
