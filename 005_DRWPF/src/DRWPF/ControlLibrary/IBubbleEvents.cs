namespace DRWPF.ControlLibrary
{
    /// <summary>
    /// Used in cases where an event handler will be attached to a higher up UIElement as a way to prevent having tons of instances of the event handler,
    /// and where the sender needed to refer to has not been orginally set up as the sender.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public interface ICustomRoutedEventBubbler<T>where T:RoutedEventArgsCustom
    {
        void HandleBubbledEvent(object sender, T e);
    }

    public interface IBubbleGetParent {

        /// <summary>
        /// Supposed to return null if there no parent exists (the bubbling helper stops when it gets null).
        /// </summary>
        /// <returns></returns>
        object GetBubbleParent();
    }

    public static class CustomRoutedEventBubblerHelper {
        /// <summary>
        /// Starts at the sender's parent, so the sender never handles its own event. The loop stops
        /// once an object that is not IBubbleGetParent is reached, or once a handler sets Handled.
        /// </summary>
        public static void BubbleEvent<T>(this IBubbleGetParent sender, T args) where T : RoutedEventArgsCustom {
            var bubbleParent = sender as IBubbleGetParent;
            while (bubbleParent != null) {
                
                var parentObject = bubbleParent.GetBubbleParent();
                // Every handler receives the first sender, not the object that passed the event
                // up.
                var ME_Handler = parentObject as ICustomRoutedEventBubbler<T>;
                if (ME_Handler != null) {
                    ME_Handler.HandleBubbledEvent(sender, args);
                    if (args.Handled) { return; }
                }
                bubbleParent = parentObject as IBubbleGetParent;
               


            }
        }

    }
}
