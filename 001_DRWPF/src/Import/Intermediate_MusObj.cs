/*
 * Abstract base holding a location and a published-visibility flag, true by default.
 */
namespace DRWPF.Import
{
   using DRWPF.SydeRio;

   internal abstract class Intermediate_MusObj
   {
      #region Fields

      internal Location_Doc_Short Loc;
      internal bool VisibleWhenPublished = true;

      #endregion
   }
}
