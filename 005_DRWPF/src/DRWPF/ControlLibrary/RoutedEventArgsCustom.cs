using System;

namespace DRWPF.ControlLibrary
{
    // Must be behind an interface or inheritance chain for dependency properties to be able to mention it

    /// <summary>
    /// An implementation of RoutedEventArgs that is specialized for Mark_GUI instances and allows non-routed bubble scope-based tunneling and bubbling, if needed.
    /// </summary>
    public class RoutedEventArgsCustom : EventArgs
    {
        /// <summary>
        /// Handlers set this to stop further handling; it is a plain field, so nothing enforces
        /// that.
        /// </summary>
        public bool Handled;
    }

    /// <summary>
    /// Typed form carrying the first sender and a payload; the base class stays non-generic so it
    /// can be named without type arguments.
    /// </summary>
    public class RoutedEventArgsCustom<tSender, tSuppliedInfo>: RoutedEventArgsCustom
    {
        /// <summary>
        /// Readonly so the first sender is kept while the args pass on; the payload can still be
        /// replaced.
        /// </summary>
        public readonly tSender OriginalSender;
        public tSuppliedInfo SuppliedInfo;

        public RoutedEventArgsCustom(tSender sendr, tSuppliedInfo info)
        {
            this.OriginalSender = sendr;
            this.SuppliedInfo = info;
        }
    }
}
