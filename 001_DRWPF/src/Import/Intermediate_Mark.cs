/*
 * Holds a mark type, key-signature type and an optional, initially null MIDI value.
 */
namespace DRWPF.Import
{
   using DRWPF.SydeRio;

   internal class Intermediate_Mark : Intermediate_MarkType
   {
      #region Fields

      internal MarkType Mt;
      internal KeySigType KeySigType;

      internal int? MidiData = null;

      #endregion
   }
}
