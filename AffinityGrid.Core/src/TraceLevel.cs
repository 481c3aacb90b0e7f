/*
 * Declares trace verbosity levels, numbered upward from None to Detail.
 */
namespace AffinityGrid.Core
{
   public enum TraceLevel
   {
      /// <summary>
      /// Value zero, so an unset TraceLevel defaults to None.
      /// </summary>
      None,
      Error,
      Info,
      Debug,
      Detail
   }
}
