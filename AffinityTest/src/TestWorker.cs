/*
 * TestWorker is a Worker whose work, stop, stop-all and broadcast hooks each forward to an
 * optional delegate given at construction, so tests can observe what the base class calls. It
 * polls its receive queue every 1000 ms. It also exposes the base class's receive and dispatcher
 * queues so tests can inspect or delete them.
 */
namespace AffinityTest
{
    using System;
    using AffinityGrid.Core;
    using Microsoft.Samples.ServiceHosting.StorageClient;


    public class TestWorker : Worker
    {
        /// <summary>
        /// Any of these delegates may be null, and the matching override then does nothing.
        /// </summary>
        private Action<string, string> _doWorkAction = null;
        private Action<string> _stopWorkAction = null;
        private Action _stopAllWorkAction = null;
        private Action<string> _doBroadcastAction = null;


        public TestWorker(string group, StorageAccountInfo storageAccount, 
            Action<string, string> doWorkAction, Action<string> stopWorkAction,
            Action stopAllWorkAction, Action<string> doBroadcastAction)
            : base(group, storageAccount)
        {
            _doWorkAction = doWorkAction;
            _stopWorkAction = stopWorkAction;
            _stopAllWorkAction = stopAllWorkAction;
            _doBroadcastAction = doBroadcastAction;
        }

        /// <summary>
        /// Only a work action is given here, so stop, stop-all and broadcast calls are ignored.
        /// </summary>
        public TestWorker(string group, StorageAccountInfo storageAccount,
            Action<string, string> doWorkAction)
            : this(group, storageAccount, doWorkAction, null, null, null)
        {
        }


        /// <summary>
        /// Replaces the base polling interval with 1000 ms, which the tests' short waits, such as
        /// the start delay plus 10000 ms, depend on.
        /// </summary>
        protected override int ReceivePollingInterval
        {
            get
            {
                return 1000;
            }
        }


        /// <summary>
        /// The base queues are protected, so these wrappers let tests check whether a queue still
        /// exists or delete it.
        /// </summary>
        public MessageQueue MyQueue
        {
            get
            {
                return base.ReceiveQueue;
            }
        }

        public MessageQueue DispQueue
        {
            get
            {
                return base.DispatcherQueue;
            }
        }


        protected override void DoWork(string type, string data)
        {
            if (_doWorkAction != null)
            {
                _doWorkAction(type, data);
            }
        }

        protected override void StopWork(string workType)
        {
            if (_stopWorkAction != null)
            {
                _stopWorkAction(workType);
            }
        }

        protected override void StopAllWork()
        {
            if (_stopAllWorkAction != null)
            {
                _stopAllWorkAction();
            }
        }

        public override void DoBroadcast(string data)
        {
            if (_doBroadcastAction != null)
            {
                _doBroadcastAction(data);
            }
        }

    }
}
