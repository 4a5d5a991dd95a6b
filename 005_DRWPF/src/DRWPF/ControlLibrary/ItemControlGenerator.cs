/*
 * Pools controls for content items so that controls are reused and not rebuilt. GetOrGenerateNext
 * returns the control already attached to an item. If the item has none, it pops a previously
 * recycled control or constructs a new one, attaches it and stores it in realised. By default each
 * requested item is also noted in givenContainer. FinishGeneration then recycles every realised
 * control whose item was not requested since the last finish, and clears the notes. A caller
 * therefore requests all current items in one pass and then calls FinishGeneration.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DRWPF.ControlLibrary
{
public class ItemControlGenerator<TControl, TClass> where TControl : IRecyclable<TClass>, new()
{
    /// <summary>
    /// When false, requests are not noted, so the next FinishGeneration recycles every realised
    /// control, including ones just handed out.
    /// </summary>
    public bool RecordItemsGivenContainer = true;
    /// <summary>
    /// Maps each content item to the control currently attached to it; keys compare through the
    /// item's own Equals.
    /// </summary>
    private readonly Dictionary<TClass, TControl> realised;
    /// <summary>
    /// Detached controls waiting for reuse; the most recently recycled control is handed out first.
    /// </summary>
    private readonly Stack<TControl> recycled;
    private readonly List<TClass> givenContainer;

    private Action<TControl> OnItemGenerated;
    private Action<KeyValuePair<TClass, TControl>> OnItemRecycled;

    public IEnumerable<KeyValuePair<TClass, TControl>> RealisedItems => realised.AsEnumerable();
    
    public ItemControlGenerator(Action<KeyValuePair<TClass, TControl>> DoWhenItemRecycledOrNull)
    {
        realised = new Dictionary<TClass, TControl>(new SydeRio.LambdaComparer<TClass>((a, b) => a.Equals(b)));
        recycled = new Stack<TControl>();
        givenContainer = new List<TClass>();
        OnItemRecycled = DoWhenItemRecycledOrNull;
    }

    public ItemControlGenerator(Action<TControl> DoWhenItemFirstCreatedOrNull, Action<KeyValuePair<TClass, TControl>> DoWhenItemRecycledOrNull)
    {
        realised = new Dictionary<TClass, TControl>(new SydeRio.LambdaComparer<TClass>((a, b) => a.Equals(b)));
        recycled = new Stack<TControl>();
        givenContainer = new List<TClass>();
        OnItemGenerated = DoWhenItemFirstCreatedOrNull;
        OnItemRecycled = DoWhenItemRecycledOrNull;
    }

    /// <returns>Recycled items</returns>
    public KeyValuePair<TClass, TControl>[] FinishGeneration()
    {
        // ToArray takes a snapshot because Recycle removes entries from realised, and changing a
        // Dictionary while enumerating it throws.
        var toRecycle = realised.Where(IsNotGivenContainer).ToArray();
        this.Recycle(toRecycle);
        givenContainer.Clear();
        return toRecycle;
    }
    private void Recycle(IEnumerable<KeyValuePair<TClass, TControl>> toRecycle)
    {
        foreach (var a in toRecycle)
        {
            this.Recycle(a);
        }
    }
    internal void Recycle(TClass tc)
    {
        // First throws InvalidOperationException if tc has no realised control.
        this.Recycle(realised.First(a => a.Key.Equals(tc)));
    }
    private void Recycle(KeyValuePair<TClass, TControl> cur)
    {
        // Removing before the callback means OnItemRecycled sees the pair already gone from
        // RealisedItems.
        realised.Remove(cur.Key);
        cur.Value.Detach();
        recycled.Push(cur.Value);
        if ((OnItemRecycled == null) == false)
            OnItemRecycled(cur);
    }

    public KeyValuePair<TClass, TControl>[] RecycleAll()
    {
        var recycled = realised.ToArray();
        Recycle(recycled);
        return recycled;
    }

    public TControl GetOrGenerateNext(TClass contents, out bool newlyCreatedOrReused)
    {
        TControl tc;
        if (realised.ContainsKey(contents))
        {
            newlyCreatedOrReused = false;
            tc = realised[contents];
        }
        else
        {
            // so we need to generate/regenerate...
            newlyCreatedOrReused = true;
            //if anything discarded, reuse
            if (recycled.Any())
            {
                // A reused control skips OnItemGenerated, which runs only once per constructed
                // control.
                tc = recycled.Pop();
            }
            else
            {
                tc = new TControl();
                if ((this.OnItemGenerated == null) == false)
                    OnItemGenerated(tc);

            }
            realised.Add(contents, tc);
            tc.Attach(contents);
        }
       
        // Repeated requests add duplicates; this only costs extra work in the linear Contains
        // search in IsNotGivenContainer.
        if (RecordItemsGivenContainer)
            givenContainer.Add(contents);

        return tc;
    }

	private bool IsNotGivenContainer(KeyValuePair<TClass, TControl> a)
    {
        return !givenContainer.Contains(a.Key, new SydeRio.LambdaComparer<TClass>((c, d) => c.Equals(d)));
    }
}
}
