#region
using System;
using System.Collections.Generic;
using System.Linq;
#endregion

namespace AffinityGrid.Core
{
    /// <summary>
    /// Base for the dispatcher's assignment policy. Clone is shallow here; a strategy that keeps
    /// state overrides it, so a clone gets its own copy of that state.
    /// </summary>
    public abstract class WorkDistributionStrategy : ICloneable
    {
        public abstract void WorkerAdded(IWorkerProxy worker);
        public abstract IEnumerable<string> WorkerRemoved(string id);
        public abstract IWorkerProxy FindNext(string workType);
        public abstract IEnumerable<IWorkerProxy> StopWork(string workType);
        public abstract void ForEachWorkTypeDo(Action<string, IWorkerProxy> dlg);

        public virtual object Clone()
        {
            return MemberwiseClone();
        }
    }

    /// <summary>
    /// The idea of this work distribution strategy is to try not to give
    /// the same work type to more than one worker process.  Imagine
    /// a situation where a worker processor builds up a large cache of
    /// say 'customer orders' because those messages were being constantly
    /// sent to it.  So the thinking here is not to give out 'customer
    /// orders' to more than ONE worker process unless there are more worker
    /// processes than work types.
    /// </summary>
    public class BasicAffinityRoundRobin : WorkDistributionStrategy
    {
        private List<IWorkerProxy> _workers = new List<IWorkerProxy>();
        private int _workerIndex = -1;
        private Dictionary<string, IWorkerProxy> _workDistribution = new Dictionary<string, IWorkerProxy>();

        public override object Clone()
        {
            lock (this)
            {
                var clone = (BasicAffinityRoundRobin)base.Clone();
                clone._workers = new List<IWorkerProxy>(_workers);
                clone._workDistribution = new Dictionary<string, IWorkerProxy>(_workDistribution);
                return clone;
            }
        }

        public override void WorkerAdded(IWorkerProxy worker)
        {
            lock (this)
            {
                // Worker ids are unique in the list; a second notification from the same id is
                // ignored.
                var e = _workers.Where(w => w.Id == worker.Id);
                if (e.FirstOrDefault() == null)
                {
                    _workers.Add(worker);
                }
            }
        }

        public override IEnumerable<string> WorkerRemoved(string workerId)
        {
            var list = new List<string>();
            lock (this)
            {
                // Returns the work types that lost their worker so the caller can hand them out
                // again; empty if the id is unknown.
                var workersToRemove = _workers.Where(w => w.Id == workerId).ToList();
                foreach (var w in workersToRemove)
                {
                    _workers.Remove(w);
                    var workTypeEntriesToRemove = _workDistribution.Where(wd => wd.Value.Id == workerId).ToList();
                    foreach (var entry in workTypeEntriesToRemove)
                    {
                        list.Add(entry.Key);
                        _workDistribution.Remove(entry.Key);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// StopWork is now stopWorkType.  No need to enumerate since
        /// only one worker keeps receiving messages about a certain work type.
        /// </summary>
        public override IEnumerable<IWorkerProxy> StopWork(string workType)
        {
            var list = new List<IWorkerProxy>();
            lock (this)
            {
                IWorkerProxy w;
                if (_workDistribution.TryGetValue(workType, out w))
                {
                    list.Add(w);
                    _workDistribution.Remove(workType);
                }
                // Empty when the type had no worker. The type is unmapped, so the next FindNext
                // for it picks a worker afresh.
                return list;
            }
        }

        public override IWorkerProxy FindNext(string workType)
        {
            lock (this)
            {
                IWorkerProxy w = null;
                // An existing binding always wins, which keeps a work type on one worker for as
                // long as that worker stays registered.
                if (!_workDistribution.TryGetValue(workType, out w))
                {
                    w = AssignWorker(workType);
                }
                return w;
            }
        }

        private IWorkerProxy AssignWorker(string workType)
        {
            // Prefer a worker holding no type at all; only when every worker already has one do
            // types start to share via round robin.
            var unassignedWorkers = _workers.Except(_workDistribution.Values);
            var unassignedWorker = unassignedWorkers.FirstOrDefault();
            if (unassignedWorker != null)
            {
                _workDistribution[workType] = unassignedWorker;
            }
            else
            {
                unassignedWorker = NextWorker();
                // Null only when no workers are registered; nothing is recorded then, so a later
                // call retries.
                if (unassignedWorker != null)
                {
                    _workDistribution[workType] = unassignedWorker;
                }
            }
            return unassignedWorker;
        }

        private IWorkerProxy NextWorker()
        {
            if (_workers.Count == 0)
            {
                return null;
            }
            _workerIndex++;
            // The index is stored reduced, so it never grows without bound and stays valid after
            // the list shrinks. With 3 workers and index 2, the next call gives 3 % 3 = 0.
            var index = _workerIndex % _workers.Count;
            var ret = _workers[index];
            _workerIndex = index;
            return ret;
        }

        public override void ForEachWorkTypeDo(Action<string, IWorkerProxy> dlg)
        {
            lock (this)
            {
                // The callback runs under the lock, so it must not call back into this strategy
                // from another thread.
                foreach (var kvp in _workDistribution)
                {
                    dlg(kvp.Key, kvp.Value);
                }
            }
        }
    }
}
