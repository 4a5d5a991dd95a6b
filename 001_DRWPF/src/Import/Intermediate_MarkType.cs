/*
 * Empty abstract base placing mark-type intermediates under Intermediate_MusObj.
 */
namespace DRWPF.Import
{
   internal abstract class Intermediate_MarkType : Intermediate_MusObj
   {
   }
}
