using System;

namespace AffinityGrid.Core
{
   /// <summary>
   /// Interface for WorkDispatcher.
   /// The WorkDispatcher job is to pass work along to the workers using the distribution /
   /// strategy it is configured with.
   /// The user can provide a WorkDispatcherSettings to control various aspects of WorkDispatcher
   /// like polling intervals, distribution strategy, queue names etc.
   /// The user should also register for objects that implement the IWorkerProxy
   /// interface which is how the WorkDispatcher communicates back to the user.
   /// </summary>
   public interface IWorkDispatcher
   {
      /// <summary>
      /// The group is corelates the work dispatcher with a particular activity
      /// and is used to create a composite name for various queues used by this
      /// work dispatcher.
      /// </summary>
      String Group { get; }

      /// <summary>
      /// Starts the work dispatcher with the settings from the dispatcher config specified.
      /// Nothing happens if the WorkDispatcher is already running. It spins up an asynchronous
      /// task in the background to do its job.
      /// </summary>
      void Start();

      /// <summary>
      /// Stops the work dispatcher if its already started. This is a blocking call that shuts 
      /// down all the async tasks started by the work dispatcher.
      /// </summary>
      void Stop();

      /// <summary>
      /// Send work to the dispatcher. The work will be distributed based on the distribution
      /// strategy. Developer should also register for IWorkerProxy to get notified of data.
      /// </summary>
      /// <param name="workType">The work type.</param>
      /// <param name="data">The data we want to work on.</param>
      void DispatchWork(String workType, String data);

      /// <summary>
      /// Send the broadcast to all workers.
      /// </summary>
      /// <param name="data">The data to broadcast.</param>
      void Broadcast(String data);
   }
}
