/*
 * Offers a custom event to each ancestor of the sender, following GetBubbleParent, that implements
 * the matching bubbler interface, and stops once the args are marked handled.
 */
namespace DRWPF.ControlLibrary
{
    public static class CustomRoutedEventBubblerHelper
    {
        public static void BubbleEvent<T>(this IBubbleGetParent sender, T args) where T:RoutedEventArgsCustom
	    {
            IBubbleGetParent curCandidate = sender;
            while(curCandidate != null)
            {
                // The parent is fetched before the check, so the sender itself is never offered
                // the event; a null parent fails the type test and ends the loop.
                curCandidate = curCandidate.GetBubbleParent();
                if (curCandidate is ICustomRoutedEventBubbler<T>)
                {
                    (curCandidate as ICustomRoutedEventBubbler<T>).HandleBubbledEvent(sender, args);
                    if (args.Handled == true)
                        break;
                }
            }
	    }
    }
}
