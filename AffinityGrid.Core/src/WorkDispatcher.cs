/*
 * Hands queued work items to registered workers and keeps that set of workers current through
 * storage queues. Producers post work, broadcast and diagnostics messages to a dispatch queue
 * named after the group, and ProcessWorkMessage forwards each one through the distribution
 * strategy or to every worker. Workers report on a second queue, where they register, answer
 * confirmations, rebind and ping. A repeating reconfirmation cycle marks every known worker
 * unconfirmed and sends each worker queue a confirm request. Workers that do not answer before the
 * cleanup timer fires are removed, their queues are deleted and their work goes to the
 * reassignment callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Samples.ServiceHosting.StorageClient;
using System.ComponentModel;

namespace AffinityGrid.Core
{
    public class WorkDispatcher  : IWorkDispatcher 
    {
        QueueStorage _queueStorage; 
        /// <summary>
        /// Dispatch queue for this group; producers write to it and WorkReceived reads from it once
        /// the initial delay has passed.
        /// </summary>
        MessageQueue _receiveQueue;
        /// <summary>
        /// Queue on which workers post registration, confirm, rebound and ping messages;
        /// WorkerMessageReceived handles them.
        /// </summary>
        MessageQueue _workerReceiveQueue;
        /// <summary>
        /// Receives one name=value message per counter, plus worker/work-type pairs, each time a
        /// diagnostics request arrives.
        /// </summary>
        MessageQueue _diagnosticsQueue;
        BackgroundWorker _reconfirmationWorker;
        BackgroundWorker _cleanupWorker;
        System.Timers.Timer _reconfirmTimer;
        System.Timers.Timer _cleanupTimer;
        System.Timers.Timer _initialDelayTimer;
        /// <summary>
        /// Set first in Start and cleared first in Stop; every timer handler checks it, so a timer
        /// that fires after Stop does nothing.
        /// </summary>
        bool _isRunning;
        /// <summary>
        /// Random per-instance id sent in confirm and rebind messages; a reply that carries a
        /// different id came from, or belongs to, another dispatcher.
        /// </summary>
        string _instanceId;
        #region WorkDispatcher Public api

        /// <summary>
        /// Settings are validated and then cloned, and every later read goes through Settings. No
        /// storage queue is touched until Start calls InitStorage.
        /// </summary>
        public WorkDispatcher(WorkDispatcherSettings settings)
        {
            // Validate enough to build a reasonnable object
            settings.Validate();

            Settings = settings.Clone() as WorkDispatcherSettings;
            
            // reconfirmation
            _reconfirmationWorker = new BackgroundWorker();
            _reconfirmationWorker.DoWork += new DoWorkEventHandler(RunReconfirm);
            _reconfirmationWorker.RunWorkerCompleted += 
                new RunWorkerCompletedEventHandler(RunReconfirmDone);
            _reconfirmationWorker.WorkerSupportsCancellation = true;

            // Cleanup
            _cleanupWorker = new BackgroundWorker();
            _cleanupWorker.WorkerSupportsCancellation = true;
            _cleanupWorker.DoWork += new DoWorkEventHandler(RunCleanup);
            _cleanupWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(RunCleanupEnd);


            _reconfirmTimer = new System.Timers.Timer();
            // Single-shot: RunReconfirmDone restarts this timer only after a run finishes.
            // BackgroundWorker.RunWorkerAsync throws while the worker is busy, so an auto-reset
            // timer could fire into a run that is still going.
            _reconfirmTimer.AutoReset = false;
            _reconfirmTimer.Elapsed += new System.Timers.ElapsedEventHandler(ReconfirmTimer_Elapsed);
            _reconfirmTimer.Interval = Settings.ReconfirmInterval;

            _cleanupTimer = new System.Timers.Timer();
            _cleanupTimer.AutoReset = false;
            _cleanupTimer.Elapsed += new System.Timers.ElapsedEventHandler(CleanupTimer_Elapsed);
            // ReconfirmWaitMS is the window workers have to answer a confirm. With
            // ReconfirmInterval 60000 and ReconfirmWaitMS 10000, confirms go out at about 60 s and
            // silent workers are dropped at about 70 s.
            _cleanupTimer.Interval = Settings.ReconfirmWaitMS;

            

            _initialDelayTimer = new System.Timers.Timer();
            _initialDelayTimer.AutoReset = false;
            // Delays reading the dispatch queue only. The worker queue starts at once in
            // StartQueues, so registrations are read for the whole delay before any work is taken.
            _initialDelayTimer.Interval  =  Settings.OneTimeDelayBeforeDispatchQueueReadMS ;
            _initialDelayTimer.Elapsed += new System.Timers.ElapsedEventHandler(InitialDelayTimer_Elapsed);

            // A new GUID per dispatcher object, so two dispatchers that share a group still tell
            // their own confirmations apart.
            _instanceId = Guid.NewGuid().ToString();
            _queueStorage = QueueStorage.Create(Settings.StorageAccount);
        }

        void ReconfirmTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (_isRunning)
            {
                _reconfirmationWorker.RunWorkerAsync();
            }

        }

        #region Reconfirmation
        /// <summary>
        /// Sends a confirm message to each worker
        /// Worker will respond if they are online
        /// We will use the response to verify if we
        /// got the worker currently running here
        /// </summary>
        void RunReconfirm(object sender, DoWorkEventArgs e)
        {
            if (e.Cancel == false)
            {
                Utility.Log(TraceLevel.Info, () => "RunReconfirm started " + Settings.Group);
                // Marking workers unconfirmed must come before the confirms are sent. Otherwise a
                // fast reply's AddWorker would find nothing to promote, the later snapshot would
                // mark that worker unconfirmed again, and cleanup would drop a worker that had
                // answered.
                MoveWorkersToUnconfirmed();

                SendConfirmMessageToAllWorkerQueues();

                // When the cleanup timer elapses,
                // move the worker's with no response to the confirmation
                _cleanupTimer.Start();
            }
        }

        /// <summary>
        /// Finds worker queues by listing every queue with this group's worker prefix, not by
        /// walking _workers. Queues left by workers this instance does not know also get a confirm
        /// request, and an answer lets TryRebindWorker or AddWorker pick them up.
        /// </summary>
        private void SendConfirmMessageToAllWorkerQueues()
        {
            _queueStorage.RetryPolicy = Utility.RetryPolicy;
            string prefix = Utility.WorkerQueuePrefix (Group);
            var wqueues = _queueStorage.ListQueues(prefix).Select(s => s.Name);

            foreach (var wqueue in wqueues)
            {
                var workerId = Utility.GetIdFromQname(wqueue);
                var confirmMsg = Utility.CreateConfirmMessage(workerId, _instanceId);
                // Each queue is tried on its own, so one failing put is counted and logged while
                // the other queues still get their confirm.
                try
                {
                    MessageQueue wq = _queueStorage.GetQueue(wqueue);
                    Message msg = new Message(confirmMsg);
                    wq.PutMessage(msg);
                    _counters.ConfirmSent++;
                }
                catch (Exception ex)
                {
                    _counters.Exceptions++;
                    Utility.Log(TraceLevel.Error, () => "Error will putting reconfirm message into worker queue " + ex.Message);
                }

            }
        }
        /// <summary>
        /// Copy all the workers present in _workers to the
        /// _unconfirmed list (Will replace any existing worker that in the _unconfirmed list)
        /// </summary>
        private void MoveWorkersToUnconfirmed()
        {
            // The _workers lock is held only long enough to copy the values, and released before
            // _unconfirmedWorkers is taken. No method here holds both locks at once.
            List<IWorkerProxy> snapShotList;
            lock (_workers)
            {
                // Take a snapshot
                snapShotList = new List<IWorkerProxy>(_workers.Values);
            }

            lock (_unconfirmedWorkers)
            {
                foreach (var wp in snapShotList)
                {
                    // Workers stay in _workers while they are also listed here, so they keep
                    // getting work during the wait window. Only a confirm, a ping with this
                    // instance id or a rebound message removes them from this list.
                    _unconfirmedWorkers[wp.Id] = wp;
                }
            }
        }
        
        /// <summary>
        /// Runs after RunReconfirm returns, which is before cleanup fires. The next cycle's
        /// interval therefore starts counting while the current wait window is still open.
        /// </summary>
        private void RunReconfirmDone(object sender, RunWorkerCompletedEventArgs e)
        {
                Utility.Log(TraceLevel.Debug, () => "RunReconfirm done " + Settings.Group);
            if (e.Error != null)
            {
                Utility.Log(TraceLevel.Error, () => "WorkDispatcher::RunReconfirmDone Error");
                Utility.Log(TraceLevel.Error, () => e.Error.Message);
                Utility.Log(TraceLevel.Error, () => e.Error.StackTrace);
            }
            // With RunReconfirmOnceOnly set, the cycle happens once after Start and the timer is
            // not restarted.
            if (!Settings.RunReconfirmOnceOnly)
            {
            _reconfirmTimer.Start();
            }
        }
        #endregion


        #region CleanupWorkers
        /// <summary>
        /// Once timed out, check for all unconfirmed workers, which would have been moved
        /// to the unconfirmed list. Remove all those workers from current processing
        /// Remove those worker queues to which no worker confirmed
        /// Remove (and queue for reassignment) all the workwhich belonged to these unconfirmed
        /// workers
        /// </summary>
        void CleanupTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Started from RunReconfirm, not from Start, so cleanup only ever follows a confirm
            // round.
            Utility.Log(TraceLevel.Debug, () => "CleanupTimer_Elapsed " + Settings.Group);
            if (_isRunning)
            {
                _cleanupWorker.RunWorkerAsync();
            }
        }
        private void RunCleanup(object sender, DoWorkEventArgs e)
        {
            Utility.Log(TraceLevel.Debug, () => "RunCleanup " + Settings.Group);
            // The order matters: removing unconfirmed workers first takes them out of _workers, so
            // DeleteAllInactiveWorkerQueues then deletes their queues as well.
            RemoveAllUnconfirmedWorkers();
            DeleteAllInactiveWorkerQueues();
        }

        /// <summary>
        /// The list is copied and cleared under the lock, and RemoveWorker runs outside it, because
        /// RemoveWorker takes the same lock again. Everything still listed is dropped, including a
        /// worker that registered during the window but has not confirmed.
        /// </summary>
        private void RemoveAllUnconfirmedWorkers()
        {
            List<IWorkerProxy> unconfirmedWorkers;
            
            lock (_unconfirmedWorkers)
            {
                // Get the list of unconfirmed workers
                unconfirmedWorkers = new List<IWorkerProxy>(_unconfirmedWorkers.Values);

                // Clear the list 
                _unconfirmedWorkers.Clear();
            }
            foreach (IWorkerProxy wp in unconfirmedWorkers)
            {
                RemoveWorker(wp.Id);
            }
        }

        /// <summary>
        /// Queue names come from storage and live names come from WorkerQueueName. Only names in
        /// storage with no worker in _workers are deleted. If listing returns queues for workers A,
        /// B and C and only A and C are live, only B's queue goes.
        /// </summary>
        private void DeleteAllInactiveWorkerQueues()
        {
            // Get all the worker  queues 
            _queueStorage.RetryPolicy = Utility.RetryPolicy;
            string prefix = Utility.WorkerQueuePrefix(Group);
            var wqueues = _queueStorage.ListQueues(prefix).Select(s => s.Name);
            IList<IWorkerProxy> liveWorkers;
            
            lock (_workers)
            {
                // Take a snapshot of the live workers
                liveWorkers = new List<IWorkerProxy>(_workers.Values);
            }
            // Subtract the ones for which there exist workers
            // in the _workers list
            IEnumerable<String> liveWorkerQueueNames = 
                liveWorkers.Select(w => 
                    Utility.WorkerQueueName ( Group, w.Id ) );
            // Except is computed lazily and treats its inputs as sets, so the storage listing is
            // filtered against the snapshot when the loop below enumerates it.
            IEnumerable<String> inactiveWorkerQueueNames = wqueues.Except(liveWorkerQueueNames);

            // A failed delete is counted and logged, and the loop goes on to the next queue.
            foreach (var inactiveWorkerQueueName in inactiveWorkerQueueNames)
            {
                try
                {
                    MessageQueue wq = _queueStorage.GetQueue(inactiveWorkerQueueName);
                    wq.DeleteQueue();
                    _counters.InactiveQueuesDeleted++;
                }
                catch (Exception ex)
                {
                    _counters.Exceptions++;
                    Utility.Log(TraceLevel.Error, () => "Error putting reconfirm message into worker queue " + ex.Message);
                }
            }


        }
        /// <summary>
        /// Finish cleanup
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RunCleanupEnd(object sender, RunWorkerCompletedEventArgs e)
        {
            Utility.Log(TraceLevel.Debug, () => "RunReconfirmEndDone done " + Settings.Group);
            if (e.Error != null)
            {
                _counters.Exceptions++;
                Utility.Log(TraceLevel.Error, () => "WorkDispatcher::RunReconfirmEndDone Error");
                Utility.Log(TraceLevel.Error, () => e.Error.Message);
                Utility.Log(TraceLevel.Error, () => e.Error.StackTrace);
            }
        }
        #endregion

        public string Group { get { return Settings.Group; } }
        /// <summary>
        /// Does not pick a worker itself. The work message is written to the group's dispatch
        /// queue, and whichever dispatcher polls that queue routes it in ProcessWorkMessage.
        /// </summary>
        public void DispatchWork(string workType, string data)
        {
            if (!_isRunning)
            {
                _counters.Exceptions++;
                throw new Exception("Dispatcher not yet started or has been stopped");
            }
            string msg = Utility.CreateWorkMessage(workType, data);
            Message qMessage = new Message(msg);
            // Throws before this point unless Start has run and Stop has not, and the refusal is
            // counted as an exception.
            _receiveQueue.PutMessage(qMessage);


        }
        /// <summary>
        /// Send a broadcast message to all the workers.
        /// </summary>
        /// <param name="data"></param>
        public void Broadcast(string data)
        {
            if (!_isRunning)
            {
                _counters.Exceptions++;
                throw new Exception("Dispatcher not yet started or has been stopped");
            }

            // Goes through the dispatch queue like work, so delivery to all workers happens when
            // this or another dispatcher polls the message.
            string msg = Utility.CreateBroadcastMessage( data);
            Message qMessage = new Message(msg);
            _receiveQueue.PutMessage(qMessage);

        }
        /// <summary>
        /// _isRunning is set before storage setup and the timers start, so the timer handlers pass
        /// their check. InitStorage must run before StartQueues, which uses the queues it creates.
        /// </summary>
        public void Start()
        {
            _isRunning = true;
            InitStorage();
            StartQueues();
            StartCleanup();
        }

        /// <summary>
        /// Only the reconfirm timer is stopped. Cleanup and initial-delay timers may still fire,
        /// but their handlers see _isRunning false.
        /// </summary>
        public void Stop()
        {
            _isRunning = false;
            StopQueues();
            StopCleanup();
        }

        void StartCleanup()
        {
            _reconfirmTimer.Start();
        }

        /// <summary>
        /// Only the worker queue starts receiving here. The dispatch queue starts in
        /// InitialDelayTimer_Elapsed.
        /// </summary>
        void StartQueues()
        {
            _initialDelayTimer.Start();
            _workerReceiveQueue.StartReceiving();
        }

        /// <summary>
        /// Queue names are derived from Group alone, so every dispatcher built with the same group
        /// opens the same dispatch, diagnostics and worker queues.
        /// </summary>
        void InitStorage()
        {
            _queueStorage.RetryPolicy = Utility.RetryPolicy;

            string qname = Utility.DispatcherQueueName(Group);
            _receiveQueue = _queueStorage.GetQueue(qname);

            // CreateQueue is called on every start, and the handler is attached before any
            // StartReceiving call.
            _receiveQueue.CreateQueue();
            _receiveQueue.PollInterval = Settings.DispatchQueuePollInterval;
            _receiveQueue.MessageReceived += new MessageReceivedEventHandler(WorkReceived);

            _diagnosticsQueue = _queueStorage.GetQueue(Utility.DiagnosticsQueueName(Group));
            _diagnosticsQueue.CreateQueue();

            // Uses the startup poll interval so registrations are read quickly during the initial
            // delay.
            InitWorkerQueue(Settings.WorkerQueuePollIntervalDuringStartup);

        }

        /// <summary>
        /// Runs once per Start. It starts the dispatch queue, then stops the worker queue and sets
        /// it up again at the post-startup poll interval before restarting it.
        /// </summary>
        void InitialDelayTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (_isRunning)
            {
                Utility.Log(TraceLevel.Error, () => "InitialDelayTimer_Elapsed " + Settings.Group);
                _receiveQueue.StartReceiving();
                //Start reading the worker queue at the slower speed
                _workerReceiveQueue.StopReceiving();
                InitWorkerQueue(Settings.PostStartupWorkerQueuePollInterval);
                _workerReceiveQueue.StartReceiving();
            }
        }

        /// <summary>
        /// Fetches the queue by name again, creates it, sets the poll interval and attaches
        /// WorkerMessageReceived. It is called once at start and again after the initial delay.
        /// </summary>
        private void InitWorkerQueue(int pollInterval)
        {
            _queueStorage.RetryPolicy = Utility.RetryPolicy;

            string wqname = Utility.DispatcherWorkerQueueName( Settings.Group );
            _workerReceiveQueue = _queueStorage.GetQueue(wqname);
            _workerReceiveQueue.CreateQueue();

            _workerReceiveQueue.PollInterval = pollInterval;
            _workerReceiveQueue.MessageReceived += new MessageReceivedEventHandler(WorkerMessageReceived);
        }

        void StopCleanup()
        {
            _reconfirmTimer.Stop();
        }

        /// <summary>
        /// Null checks let Stop run even when Start never reached InitStorage.
        /// </summary>
        void StopQueues()
        {
            if (_receiveQueue != null)
            {
                _receiveQueue.StopReceiving();
            }

            if (_workerReceiveQueue != null)
            {
                _workerReceiveQueue.StopReceiving();
            }
        }
        #endregion


        #region process work
        /// <summary>
        /// Errors are logged and swallowed so the queue's receive loop keeps running. A message
        /// that fails before its DeleteMessage call is not deleted.
        /// </summary>
        void WorkReceived(object sender, MessageReceivedEventArgs e)
        {
            try
            {
                ProcessWorkMessage(e.Message);
            }
            catch (Exception ex)
            {
                Utility.Log(TraceLevel.Error, () => "WorkDispatcher::Error processing work message " + Group);
                Utility.Log(TraceLevel.Error, () => ex.Message);
                Utility.Log(TraceLevel.Error, () => ex.StackTrace);
            }
        }

        /// <summary>
        /// Same catch-and-log wrapper as WorkReceived, for the worker queue.
        /// </summary>
        void WorkerMessageReceived(object sender, MessageReceivedEventArgs e)
        {
            try
            {
                ProcessWorkerMessage(e.Message);
            }
            catch (Exception ex)
            {
                Utility.Log(TraceLevel.Error, () => "WorkDispatcher::Error processing worker message " + Group);
                Utility.Log(TraceLevel.Error, () => ex.Message);
                Utility.Log(TraceLevel.Error, () => ex.StackTrace);
            }
        }

        /// <summary>
        /// The header picks the branch. Work, stop and broadcast messages forward the full original
        /// string to workers, not only the parsed data. A message with any other header is neither
        /// handled nor deleted.
        /// </summary>
        private void ProcessWorkMessage(Message message)
        {
            var inputMessageString = message.ContentAsString();
            Utility.Log(TraceLevel.Debug, () => "Work Message " + inputMessageString);
            string data;

            string header = Utility.ParseHeader(inputMessageString, out data);
            if (header == Utility.MSG_HEADER_WORK)
            {
                // Work from producer
                _counters.WorkReceived++;
                bool workDispatched = false;
                var workType = Utility.GetWorkType(data);
                // The strategy picks a worker by work type and may return null when no worker
                // takes that type.
                var w = Settings.DistributionStrategy.FindNext(workType);
                if (w != null)
                {
                    w.Dispatch(inputMessageString);
                    _counters.WorkDispatched++;
                    workDispatched = true;
                }

                // If the work was dispatched , please remove the work item
                // or if we are asked to discard work item in the absence
                // of any worker to handle it - remove it.
                if (workDispatched)
                {
                    _receiveQueue.DeleteMessage(message);
                    // work has been assigned
                }
                else if (Settings.DiscardWorkIfNoWorker)
                {
                    // With no worker found and DiscardWorkIfNoWorker off, the message stays
                    // undeleted in the dispatch queue.
                    _receiveQueue.DeleteMessage(message);
                }
            }
            else if (header == Utility.MSG_HEADER_STOP_WORK)
            {
                _counters.StopReceived++;
                // _counters.StopSent is incremented below
                // Worker has asked us to stop collecting work
                _receiveQueue.DeleteMessage(message);
                // The stop message is deleted before the strategy is asked, so it is acted on at
                // most once even if a StopWork call throws.
                var workType = Utility.GetWorkType(data);
                var workers = Settings.DistributionStrategy.StopWork(workType);
                if (workers != null)
                {
                    foreach (var w in workers)
                    {
                        _counters.StopSent++;
                        w.StopWork(workType);
                    }
                }
            }
            else if (header == Utility.MSG_HEADER_BROADCAST)
            {
                _counters.BroadcastReceived++;
                _receiveQueue.DeleteMessage(message);
                // Holds the _workers lock for the whole fan-out, so registration changes wait
                // until every worker has been sent the broadcast.
                lock(_workers)
                {
                    foreach(IWorkerProxy w in _workers.Values)
                    {
                        w.Dispatch(inputMessageString);
                        _counters.BroadcastSent++;
                    }
                }
            }
            else if (header == Utility.MSG_HEADER_DIAGNOSTICS)
            {
                // Deleted first, then answered by writing to the diagnostics queue.
                _receiveQueue.DeleteMessage(message);
                _counters.DiagnosticsReceived++;
                PublishDiagnostics();
            }
        }

        /// <summary>
        /// Each worker message is deleted before it is parsed, so a message that throws further
        /// down is not delivered again.
        /// </summary>
        protected void ProcessWorkerMessage(Message message)
        {
            // Take out the payload the key
            var msgString = message.ContentAsString();

            // Worker messages are ack once processed
            _workerReceiveQueue.DeleteMessage(message);


            Utility.Log(TraceLevel.Debug, () => "WorkerMessageReceived " + msgString);
            string data;
            string header = Utility.ParseHeader(msgString, out data);

            // A registration makes or reuses an unconfirmed proxy and sends it a confirm carrying
            // this instance id. The worker is only added to _workers when a confirm with that id
            // comes back.
            if (header == Utility.MSG_HEADER_WORKER)
            {
                var workerId = data;

                // Worker is reporting for duty
                IWorkerProxy w = AddUnconfirmedWorker(workerId);
                // Send a confirm message
                var confirm = Utility.CreateConfirmMessage (workerId, _instanceId);
                // Sent on every registration, including repeats from a worker that is already
                // unconfirmed.
                w.Dispatch(confirm);
                _counters.ConfirmSent++;
            }
            else if (header == Utility.MSG_HEADER_CONFIRM_WORKER)
            {
                // Worker has responded to our confirmation request
                string workerId;
                string instanceId = null;

                _counters.ConfirmReceived++;
                Utility.ParseWorkerAndInstanceId (data, 
                    out workerId , out instanceId );

                // Only a confirm answering this instance's own request promotes the worker;
                // AddWorker creates the proxy of a worker that never sent "worker".
                if (instanceId == _instanceId)
                {
                    AddWorker(workerId);
                }
                else
                {
                    // A confirm answering another dispatcher's request leads to a rebind request
                    // naming this instance, if the worker's queue still exists.
                    TryRebindWorker(workerId);
                }
            }
            else if (header == Utility.MSG_HEADER_REBOUND)
            {

                // This instance stole the worker from
                // another dispatcher
                string workerId;
                string instanceId = null;
                Utility.ParseWorkerAndInstanceId(data,
                    out workerId, out instanceId);

                // Only a rebound naming this instance is acted on. Others are ignored here.
                if (instanceId == _instanceId)
                {
                    // Rebinding the worker
                    // First ensure the worker worker has been taken out
                    // of the list
                    RemoveWorker( workerId);
                    // RemoveWorker clears both lists first and hands the worker's assigned work to
                    // the callback, so AddWorker then builds a new proxy and the strategy sees a
                    // new worker.
                    AddWorker(workerId );
                }
            }
            else if (header == Utility.MSG_HEADER_WORKER_PING)
            {
                // Worker reports progress
                // We have to ensure that this worker is "Bound"
                // to this instance only
                string workerId;
                string instanceId = null;
                Utility.ParseWorkerAndInstanceId(data,
                    out workerId, out instanceId);

                // A ping carries the instance the worker thinks it is bound to. A mismatch drops
                // the worker here and asks it to rebind to this instance.
                if (instanceId != _instanceId)
                {

                    // Someone else has taken control over this worker 
                    // Remove it from our list and wish it luck
                    RemoveWorker(workerId);
                    // Tell the worker to rebind
                    TryRebindWorker(workerId);
                }
                else
                {
                    // A ping also counts as a confirmation: it promotes an unconfirmed worker and
                    // adds one that is unknown, and it changes nothing for a worker already in
                    // _workers.
                    AddWorker(workerId);
                }
            }
        }

        /// <summary>
        /// Sends the rebind only when the worker queue exists, so workers whose queue was deleted
        /// by cleanup get nothing.
        /// </summary>
        private void TryRebindWorker(string workerId)
        {
             string wqname = Utility.WorkerQueueName(Group, workerId);
             MessageQueue q = _queueStorage.GetQueue(wqname);
            
             if (q.DoesQueueExist())
             {
                 string msg = Utility.CreateRebindMessage(workerId, _instanceId);
                 Message qMessage = new Message(msg);
                 q.PutMessage(qMessage);
             }
        }

        /// <summary>
        /// Takes the proxy out of _unconfirmedWorkers and reuses it if one exists. The strategy is
        /// told only when the id is not yet in _workers, so repeated confirms and pings for a live
        /// worker change nothing.
        /// </summary>
        private void AddWorker(string id)
        {
            Utility.Log(TraceLevel.Debug, () => "AddWorker " + id  );
            IWorkerProxy worker = null;
            lock (_unconfirmedWorkers)
            {
                // remove the worker from unconfirmed list
                if (_unconfirmedWorkers.TryGetValue(id, out worker))
                {
                    _unconfirmedWorkers.Remove(id);
                }
            }

            // Maintain a different list of worker
            lock (_workers)
            {
                if (!_workers.ContainsKey(id))
                {
                    _counters.WorkersAdded++;
                    // Keeps the proxy created when the worker registered; otherwise, for example
                    // when a ping arrives first, a new one is built.
                    worker = worker ?? new WorkerProxy(id, this);
                    _workers[id] = worker;
                    Settings.DistributionStrategy.WorkerAdded(worker);
                }
            }
        }


        /// <summary>
        /// Removes the id from both lists. The strategy's WorkerRemoved is called even when the id
        /// was not in _workers, and any work it returns goes to the callback.
        /// </summary>
        private void RemoveWorker(string id)
        {
            lock (_unconfirmedWorkers)
            {
                _unconfirmedWorkers.Remove(id);
            }

            lock (_workers)
            {
                if (_workers.ContainsKey(id))
                {
                    // Counted only when the worker was live, so removing an unknown id does not
                    // inflate WorkersRemoved.
                    _counters.WorkersRemoved++;

                }
                _workers.Remove(id);
            }
            var removedWork = Settings.DistributionStrategy.WorkerRemoved(id);
            AsyncNotifyOfRemovedWork(removedWork);
        }

        /// <summary>
        /// Does nothing without a callback or when the strategy returned null or no items.
        /// </summary>
        private void AsyncNotifyOfRemovedWork(IEnumerable<string> removedWork)
        {
            if (this.Settings.Callback != null && removedWork != null && removedWork.Count() > 0)
            {
                // The work is copied to a list before the closure captures it, so the callback
                // gets a fixed list however the strategy's sequence behaves later.
                List<String> workList = removedWork.ToList();
                Action notifier = () =>
                    {
                        // Sleeping for a very small amount 
                        // so that the caller does not have to wait
                        Thread.Sleep(1000);
                        this.Settings.Callback.WorkToReassign(workList);
                    };

                // The notifier runs on a thread-pool thread, so the one-second sleep and the
                // callback do not block the caller's lock-free path.
                ThreadPool.QueueUserWorkItem(_ => notifier());
            }
        }

        /// <summary>
        /// Returns the existing proxy for a known id, so repeated registrations share one proxy.
        /// New ids get a proxy that is not yet in _workers and gets no work.
        /// </summary>
        private IWorkerProxy AddUnconfirmedWorker(string id)
        {
            Utility.Log(TraceLevel.Debug, () => "AddUnconfirmedWorker " + id );
            lock (_unconfirmedWorkers)
            {
                IWorkerProxy p = null;
                if (!_unconfirmedWorkers.TryGetValue(id, out p))
                {
                    p = new WorkerProxy(id, this);
                    _unconfirmedWorkers[p.Id] = p;
                }

                return p;
            }

        }

        /// <summary>
        /// Publishes the counters, then every worker and work-type pair the strategy reports, then
        /// sends each live worker a diagnostics message, which also serves as a ping.
        /// </summary>
        private void PublishDiagnostics()
        {
            // Incremented before the counters are written, so the published DiagnosticsSent
            // includes this request: the first request publishes DiagnosticsSent=1.
            _counters.DiagnosticsSent++;
            _counters.ForEachPropertyDo((name, val) =>
            {
                string msgString = string.Format("{0}={1}", name, val);
                Message qMessage = new Message(msgString);
                this._diagnosticsQueue.PutMessage(qMessage);
            });

            Settings.DistributionStrategy.ForEachWorkTypeDo((workType, workerProx) =>
                {
                    string msgString = string.Format("Worker:Id={0};WorkType={1}",
                        workerProx.Id,
                        workType);
                    Message qMessage = new Message(msgString);
                    this._diagnosticsQueue.PutMessage(qMessage);
                });

            var diagnosticsMessage = Utility.CreateDiagnosticsMessage();
            lock (_workers)
            {
                foreach (IWorkerProxy w in _workers.Values)
                {
                    w.Dispatch(diagnosticsMessage); // Also ping the worker
                }
            }
        }
        #endregion

        #region utility
        #region _counters
        /// <summary>
        /// Plain 64-bit fields so reflection can list them by name. WriteTo and ForEachPropertyDo
        /// report every field, so a new counter is published without further changes.
        /// </summary>
        internal class Counters
        {
            internal UInt64 WorkReceived;
            internal UInt64 WorkDispatched;
            internal UInt64 WorkReassigned;
            internal UInt64 WorkersAdded;
            internal UInt64 WorkersRemoved;
            internal UInt64 ConfirmSent;
            internal UInt64 ConfirmReceived;
            internal UInt64 BroadcastReceived;
            internal UInt64 BroadcastSent;
            internal UInt64 DiagnosticsReceived;
            internal UInt64 DiagnosticsSent;
            internal UInt64 InactiveQueuesDeleted;
            internal UInt64 Exceptions;
            internal UInt64 StopReceived;
            internal UInt64 StopSent;


            internal void WriteTo(StringBuilder sb)
            {
                // The NonPublic flag is needed because the fields are internal; with Public and
                // Instance alone no counter would be found.
                var fields = this.GetType().GetFields(
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public);
                foreach (var f in fields)
                {
                    var fname = f.Name;
                    var val = f.GetValue(this);
                    sb.AppendFormat("{0}={1}", fname, val);
                    sb.AppendLine();
                }
            }

            internal void ForEachPropertyDo(Action<string, object> dlg)
            {
                var fields = this.GetType().GetFields(
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public);
                foreach (var f in fields)
                {
                    var fname = f.Name;
                    var val = f.GetValue(this);
                    dlg(fname, val);
                }
            }
        }

        internal WorkDispatcherSettings Settings {get; private set;}
        /// <summary>
        /// Live workers by id. Work, broadcasts and diagnostics go only to these. Guarded by its
        /// own lock, which is never taken while the unconfirmed lock is held.
        /// </summary>
        Dictionary<string, IWorkerProxy> _workers = new Dictionary<string, IWorkerProxy>();
        /// <summary>
        /// Workers waiting to answer a confirm. These are either new registrations or live workers
        /// marked during a reconfirm round, and any still here when cleanup runs are removed.
        /// </summary>
        Dictionary<string, IWorkerProxy> _unconfirmedWorkers = new Dictionary<string, IWorkerProxy>();
        /// <summary>
        /// Updated from queue handlers, timer workers and the public methods, and published through
        /// PublishDiagnostics.
        /// </summary>
        Counters _counters = new Counters();
        #endregion

        #endregion
    }
}
