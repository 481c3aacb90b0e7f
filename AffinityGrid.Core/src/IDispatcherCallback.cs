using System;
using System.Collections.Generic;

namespace AffinityGrid.Core
{
   /// <summary>
   /// Interface used by the WorkDispatcher to communicate back information
   /// to the user (for example when the WorkDispatcher is attempting to reassign
   /// work).
   /// </summary>
   public interface IDispatcherCallback
   {
      /// <summary>
      /// Called when the WorkDispatcher is attempting to reassign work.
      /// </summary>
      /// <param name="workToReassign">The work that the WorkDispatcher is
      /// attempting to assign.</param>
      void WorkToReassign(List<String> workToReassign);
   }
}
