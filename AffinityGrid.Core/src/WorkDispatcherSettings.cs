using System;
using Microsoft.Samples.ServiceHosting.StorageClient;

namespace AffinityGrid.Core
{
   /// <summary>
   /// The settings for the WorkDispatcher
   /// </summary>
   public class WorkDispatcherSettings: ICloneable
   {
      /// <summary>
      /// Storage account we use to communicate with the work dispatcher.
      /// </summary>
      public StorageAccountInfo StorageAccount { get; set; }

      /// <summary>
      /// The interval used by the WorkDispatcher to poll the dispatch message queue.
      /// Default value is 5000ms.
      /// </summary>
      public int DispatchQueuePollInterval { get; set; }

      /// <summary>
      /// Specifies whether the WorkDispatcher should discard the work if there are no
      /// workers available.
      /// </summary>
      public bool DiscardWorkIfNoWorker { get; set; }

      /// <summary>
      /// The interval used by the WorkDispatcher to poll the work dispatched queue
      /// during application startup. This is the interval to use until the first work item is received.
      /// After the first work item is received, PostStartupWorkerQueuePollInterval will be used.
      /// </summary>
      public int WorkerQueuePollIntervalDuringStartup { get; set; }

      /// <summary>
      /// The interval used by the WorkDispatcher to poll the work dispatched queue
      /// after a work item has been received.
      /// </summary>
      public int PostStartupWorkerQueuePollInterval { get; set; }

      /// <summary>
      /// The distribution strategy used by the work dispatcher to distributed
      /// work amongst all workers.
      /// </summary>
      public WorkDistributionStrategy DistributionStrategy { get; set; }

      /// <summary>
      /// The amount of time in milliseconds that the work dispatcher will wait
      /// before reading the dispatch queue for the first time at startup.
      /// </summary>
      public int OneTimeDelayBeforeDispatchQueueReadMS { get; set; }

      /// <summary>
      /// The interval used by the WorkDispatcher to periodically run and
      /// confirm that the work on dispatched queues has been successfully
      /// sent to the work queues and clean up any pending queues for workers
      /// that have disappeared.
      /// </summary>
      public double ReconfirmInterval { get; set; }

      /// <summary>
      /// Specifies that the ReconfirmationTask should be executed only once,
      /// useful for unit testing.
      /// </summary>
      public bool RunReconfirmOnceOnly { get; set; }

      /// <summary>
      /// The amount of time in milliseconds that the work dispatcher will wait
      /// before starting the ReconfirmationTask to check for disconnected workers
      /// that have left work queues behind.
      /// </summary>
      public int ReconfirmWaitMS { get; set; }

      /// <summary>
      /// The group id of the work dispatcher.  The group correlates the work
      /// dispatcher with a particular activity and is used to create a composite
      /// name for various queues used by this work dispatcher.
      /// </summary>
      public string Group { get; set; }

      /// <summary>
      /// The callback object for the dispatcher for error/info processing.
      /// </summary>
      public IDispatcherCallback Callback { get; set; }

      /// <summary>
      /// Clone method to make a copy of the object.
      /// </summary>
      /// <returns>Clone of the settings object.</returns>
      public object Clone()
      {
         // MemberwiseClone copies every field by reference, so StorageAccount and Callback stay
         // shared with the original object; only the distribution strategy gets its own copy
         // below.
         WorkDispatcherSettings settingsClone = this.MemberwiseClone() as WorkDispatcherSettings;
         if (this.DistributionStrategy != null)
         {
            // The strategy is cloned so that state it keeps while distributing work is not shared
            // between dispatchers built from the same settings.
            settingsClone.DistributionStrategy = this.DistributionStrategy.Clone() as WorkDistributionStrategy;
         }
         return settingsClone;
      }

      /// <summary>
      /// Time values are in milliseconds. The defaults pass Validate, because ReconfirmWaitMS at
      /// 300000 is more than 2 x 60000 = 120000.
      /// </summary>
      public WorkDispatcherSettings()
      {
         DiscardWorkIfNoWorker = false;
         DispatchQueuePollInterval = 5000;
         OneTimeDelayBeforeDispatchQueueReadMS = 10000;
         WorkerQueuePollIntervalDuringStartup = 1000;
         PostStartupWorkerQueuePollInterval = 60000;
         // This is held as a double, unlike the int intervals, but it is still 300000 ms, which is
         // five minutes.
         ReconfirmInterval = 300000d;
         RunReconfirmOnceOnly = false;
         ReconfirmWaitMS = 300000;
         DistributionStrategy = new BasicAffinityRoundRobin();
      }

      /// <summary>
      /// Validate throws on the first failing rule, so callers see only one problem per call.
      /// </summary>
      internal void Validate()
      {
         // An empty Group is rejected along with null, because the group is part of every queue
         // name.
         if (string.IsNullOrEmpty(this.Group))
         {
            throw new ArgumentNullException("Group");
         }

         if (this.StorageAccount == null)
         {
            throw new ArgumentNullException("StorageAccount");
         }

         if (this.DistributionStrategy == null)
         {
            throw new ArgumentNullException("DistributionStrategy");
         }

         // The hope here is that after the initial startup, the reconfirm task
         // should pretty much always get the workers back because it waits for
         // 2 Polls of PostStartup time. 
         if (this.ReconfirmWaitMS < (this.PostStartupWorkerQueuePollInterval * 2))
         {
            throw new ArgumentException("ReconfirmWaitMS must be greater than 2 times the PostStartupWorkerQueuePollInterval");
         }
      }
   }
}
