/*
 * The dispatcher's handle on one worker. From the dispatcher's settings it builds the same
 * per-worker queue name the worker polls, creates that queue if needed, and sends each message by
 * putting it on that queue.
 */
using Microsoft.Samples.ServiceHosting.StorageClient;

namespace AffinityGrid.Core
{
    class WorkerProxy : IWorkerProxy
    {
        public string Id { get; private set; }
        public MessageQueue Queue { get; private set; }
        public WorkDispatcher Dispatcher { get; private set; }

        public WorkerProxy(string id, WorkDispatcher dispatcher)
        {
            Id = id;
            Dispatcher = dispatcher;
            InitStorage();
        }

        void InitStorage()
        {
            var settings = Dispatcher.Settings;
            var queueStorage = QueueStorage.Create(settings.StorageAccount);
            queueStorage.RetryPolicy = Utility.RetryPolicy;
            var queueName = Utility.WorkerQueueName(settings.Group, Id);
            this.Queue = queueStorage.GetQueue(queueName);
            this.Queue.CreateQueue();
        }

        public virtual void Dispatch(string msgString)
        {
            var msg = new Message(msgString);
            this.Queue.PutMessage(msg);
        }

        public void StopWork(string workType)
        {
            // For work type "orders" this sends "stop:orders:".
            var msgString = Utility.CreateStopWorkMessage(workType);
            Dispatch(msgString);
        }
    }
}
