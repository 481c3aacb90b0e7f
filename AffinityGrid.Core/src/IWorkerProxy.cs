using System;

namespace AffinityGrid.Core
{
   /// <summary>
   /// The worker proxy is used be the work dispatcher to communicate with the
   /// end workers through the interface.
   /// </summary>
   public interface IWorkerProxy
   {
      /// <summary>
      /// The id of the worker.
      /// </summary>
      String Id { get; }

      /// <summary>
      /// Stops the work.
      /// </summary>
      /// <param name="workType"></param>
      void StopWork(string workType);

      /// <summary>
      /// Dispatch the work over to the worker.
      /// </summary>
      /// <param name="workMessage">The list of messages to dispatch.</param>
      void Dispatch(String workMessage);
   }
}
