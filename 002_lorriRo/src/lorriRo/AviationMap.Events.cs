/*
 * Provides the custom add and remove accessors for the twelve public events of AviationMap, each
 * backed by a private delegate field declared elsewhere in the partial class. Every accessor uses
 * the same lock-free update: read the field, build a new immutable delegate with Delegate.Combine
 * or Delegate.Remove, and install it with Interlocked.CompareExchange only if the field still
 * holds the value that was read, retrying otherwise. Concurrent subscribe and unsubscribe calls
 * therefore cannot overwrite each other's changes. Several events store into fields whose names
 * differ from the event name, so code raising an event must invoke the field shown in that event's
 * accessors.
 */
namespace lorriRo
{
    using System;
    using System.Threading;

    public partial class AviationMap
    {
        /// <summary>
        /// Subscribers are kept in beginAutoScrollingHandler; the add and remove bodies below are
        /// the pattern every other event in this file repeats with its own field and delegate type.
        /// </summary>
        public event Action BeginAutoScrolling
        {
            add
            {
                // Take one snapshot of the field; the new list is computed from this snapshot,
                // never from the live field, so a concurrent writer is detected by comparison
                // rather than silently overwritten.
                Action beginAutoScrolling = this.beginAutoScrollingHandler;
                while (true)
                {
                    Action left = beginAutoScrolling;
                    // Delegates are immutable, so Combine returns a new invocation list with value
                    // appended and leaves left untouched. If left is null the result is value
                    // itself; if value is null the result is left, so the swap below just writes
                    // back the same reference.
                    Action updated = (Action) Delegate.Combine(left, value);
                    // CompareExchange writes updated only when the field still references left,
                    // and returns whatever the field held. Example: the field holds A, this thread
                    // builds A+B, but another thread swaps in A+C first; the call returns A+C,
                    // which is not left, so nothing is written and the loop retries.
                    if (ReferenceEquals(Interlocked.CompareExchange<Action>(ref this.beginAutoScrollingHandler, updated, left), left))
                    {
                        return;
                    }
                    // Re-read the field so the next attempt combines against the latest list; in
                    // the example above the retry builds A+C+B and succeeds, keeping both
                    // subscriptions.
                    beginAutoScrolling = this.beginAutoScrollingHandler;
                }
            }
            remove
            {
                // Removal uses the same snapshot-and-swap loop so an unsubscribe racing with a
                // subscribe cannot drop the other thread's handler.
                Action beginAutoScrolling = this.beginAutoScrollingHandler;
                while (true)
                {
                    Action left = beginAutoScrolling;
                    // Delegate.Remove takes out the last occurrence of value's invocation list. If
                    // value is not subscribed it returns left unchanged, and the swap then stores
                    // the same reference, making the call a no-op; removing the only handler
                    // yields null.
                    Action source = (Action) Delegate.Remove(left, value);
                    if (ReferenceEquals(Interlocked.CompareExchange<Action>(ref this.beginAutoScrollingHandler, source, left), left))
                    {
                        return;
                    }
                    // Another writer changed the field between the read and the swap, so retry
                    // from its current contents.
                    beginAutoScrolling = this.beginAutoScrollingHandler;
                }
            }
        }

        /// <summary>
        /// Handlers receive a ChartInfoM argument and are stored in chartChangedAction; the
        /// accessors follow the same compare-and-swap loop as BeginAutoScrolling.
        /// </summary>
        public event Action<lorriRo.MapLayers.ChartInfoM> ChartChanged
        {
            add
            {
                Action<lorriRo.MapLayers.ChartInfoM> chartChanged = this.chartChangedAction;
                while (true)
                {
                    Action<lorriRo.MapLayers.ChartInfoM> left = chartChanged;
                    // The cast back from Delegate is always valid here because left and value
                    // share the same delegate type.
                    Action<lorriRo.MapLayers.ChartInfoM> updated = (Action<lorriRo.MapLayers.ChartInfoM>) Delegate.Combine(left, value);
                    if (ReferenceEquals(Interlocked.CompareExchange<Action<lorriRo.MapLayers.ChartInfoM>>(ref this.chartChangedAction, updated, left), left))
                    {
                        return;
                    }
                    chartChanged = this.chartChangedAction;
                }
            }
            remove
            {
                Action<lorriRo.MapLayers.ChartInfoM> chartChanged = this.chartChangedAction;
                while (true)
                {
                    Action<lorriRo.MapLayers.ChartInfoM> left = chartChanged;
                    // When the same handler was added twice, Combine appended it twice, so one
                    // remove drops only the later copy and the handler still runs once until
                    // removed again.
                    Action<lorriRo.MapLayers.ChartInfoM> source = (Action<lorriRo.MapLayers.ChartInfoM>) Delegate.Remove(left, value);
                    if (ReferenceEquals(Interlocked.CompareExchange<Action<lorriRo.MapLayers.ChartInfoM>>(ref this.chartChangedAction, source, left), left))
                    {
                        return;
                    }
                    chartChanged = this.chartChangedAction;
                }
            }
        }

        /// <summary>
        /// Subscribers to CombineBegin are stored in PreRenderCallback, not in a field named after
        /// the event, so raising this event means invoking PreRenderCallback.
        /// </summary>
        public event Action CombineBegin
        {
            add
            {
                Action combineBegin = this.PreRenderCallback;
                while (true)
                {
                    Action left = combineBegin;
                    Action updated = (Action) Delegate.Combine(left, value);
                    // The swap succeeds only if PreRenderCallback still references the snapshot;
                    // any interleaved change forces a rebuild from the newer list.
                    if (ReferenceEquals(Interlocked.CompareExchange<Action>(ref this.PreRenderCallback, updated, left), left))
                    {
                        return;
                    }
                    combineBegin = this.PreRenderCallback;
                }
            }
            remove
            {
                Action combineBegin = this.PreRenderCallback;
                while (true)
                {
                    Action left = combineBegin;
                    Action source = (Action) Delegate.Remove(left, value);
                    if (ReferenceEquals(Interlocked.CompareExchange<Action>(ref this.PreRenderCallback, source, left), left))
                    {
                        return;
                    }
                    combineBegin = this.PreRenderCallback;
                }
            }
        }

        /// <summary>
        /// CombineComplete subscribers live in PostRenderCallback; add and remove use the same
        /// retry loop.
        /// </summary>
        public event Action CombineComplete
        {
            add
            {
                Action combineComplete = this.PostRenderCallback;
                while (true)
                {
                    Action left = combineComplete;
                    Action updated = (Action) Delegate.Combine(left, value);
                    if (ReferenceEquals(Interlocked.CompareExchange<Action>(ref this.PostRenderCallback, updated, left), left))
                    {
                        return;
                    }
                    combineComplete = this.PostRenderCallback;
                }
            }
            remove
            {
                Action combineComplete = this.PostRenderCallback;
                while (true)
                {
                    Action left = combineComplete;
                    // A null value passed to remove leaves the list unchanged, so the swap stores
                    // the same reference and returns at once.
                    Action source = (Action) Delegate.Remove(left, value);
                    if (ReferenceEquals(Interlocked.CompareExchange<Action>(ref this.PostRenderCallback, source, left), left))
                    {
                        return;
                    }
                    combineComplete = this.PostRenderCallback;
                }
            }
        }

        /// <summary>
        /// DrawComplete subscribers are kept in FinishRenderCallback; invoking that field is what
        /// reaches them.
        /// </summary>
        public event Action DrawComplete
        {
            add
            {
                Action drawComplete = this.FinishRenderCallback;
                while (true)
                {
                    Action left = drawComplete;
                    Action updated = (Action) Delegate.Combine(left, value);
                    // On contention this loop may run several times, but each failed attempt means
                    // some other writer succeeded, so the set of callers as a whole keeps making
                    // progress.
                    if (ReferenceEquals(Interlocked.CompareExchange<Action>(ref this.FinishRenderCallback, updated, left), left))
                    {
                        return;
                    }
                    drawComplete = this.FinishRenderCallback;
                }
            }
            remove
            {
                Action drawComplete = this.FinishRenderCallback;
                while (true)
                {
                    Action left = drawComplete;
                    Action source = (Action) Delegate.Remove(left, value);
                    if (ReferenceEquals(Interlocked.CompareExchange<Action>(ref this.FinishRenderCallback, source, left), left))
                    {
                        return;
                    }
                    drawComplete = this.FinishRenderCallback;
                }
            }
        }

        /// <summary>
        /// EndAutoScrolling stores its handlers in endAutoScrollingHandler, separate from
        /// beginAutoScrollingHandler, so each of the two events keeps its own subscriber list.
        /// </summary>
        public event Action EndAutoScrolling
        {
            add
            {
                Action endAutoScrolling = this.endAutoScrollingHandler;
                while (true)
                {
                    Action left = endAutoScrolling;
                    Action updated = (Action) Delegate.Combine(left, value);
                    if (ReferenceEquals(Interlocked.CompareExchange<Action>(ref this.endAutoScrollingHandler, updated, left), left))
                    {
                        return;
                    }
                    endAutoScrolling = this.endAutoScrollingHandler;
                }
            }
            remove
            {
                Action endAutoScrolling = this.endAutoScrollingHandler;
                while (true)
                {
                    Action left = endAutoScrolling;
                    Action source = (Action) Delegate.Remove(left, value);
                    if (ReferenceEquals(Interlocked.CompareExchange<Action>(ref this.endAutoScrollingHandler, source, left), left))
                    {
                        return;
                    }
                    endAutoScrolling = this.endAutoScrollingHandler;
                }
            }
        }

        /// <summary>
        /// MapClicked uses its own delegate type, MapClickedEventHandler. In this accessor pair
        /// source is the snapshot and updated the new list, the reverse of the naming used by the
        /// Action-based events above.
        /// </summary>
        public event MapClickedEventHandler MapClicked
        {
            add
            {
                MapClickedEventHandler mapClicked = this.mapClickedHandler;
                while (true)
                {
                    MapClickedEventHandler source = mapClicked;
                    MapClickedEventHandler updated = (MapClickedEventHandler) Delegate.Combine(source, value);
                    // Success is judged by reference equality between the value CompareExchange
                    // returns and the snapshot, not by comparing invocation lists.
                    if (ReferenceEquals(Interlocked.CompareExchange<MapClickedEventHandler>(ref this.mapClickedHandler, updated, source), source))
                    {
                        return;
                    }
                    mapClicked = this.mapClickedHandler;
                }
            }
            remove
            {
                MapClickedEventHandler mapClicked = this.mapClickedHandler;
                while (true)
                {
                    MapClickedEventHandler source = mapClicked;
                    MapClickedEventHandler updated = (MapClickedEventHandler) Delegate.Remove(source, value);
                    if (ReferenceEquals(Interlocked.CompareExchange<MapClickedEventHandler>(ref this.mapClickedHandler, updated, source), source))
                    {
                        return;
                    }
                    mapClicked = this.mapClickedHandler;
                }
            }
        }

        /// <summary>
        /// MapMouseDown subscribers are kept in mapMouseDownHandler, using the same snapshot,
        /// combine and swap steps as MapClicked.
        /// </summary>
        public event MapMouseDownEventHandler MapMouseDown
        {
            add
            {
                MapMouseDownEventHandler mapMouseDown = this.mapMouseDownHandler;
                while (true)
                {
                    MapMouseDownEventHandler source = mapMouseDown;
                    MapMouseDownEventHandler updated = (MapMouseDownEventHandler) Delegate.Combine(source, value);
                    if (ReferenceEquals(Interlocked.CompareExchange<MapMouseDownEventHandler>(ref this.mapMouseDownHandler, updated, source), source))
                    {
                        return;
                    }
                    mapMouseDown = this.mapMouseDownHandler;
                }
            }
            remove
            {
                MapMouseDownEventHandler mapMouseDown = this.mapMouseDownHandler;
                while (true)
                {
                    MapMouseDownEventHandler source = mapMouseDown;
                    // Removal of a handler that was never added returns the snapshot itself, so
                    // the swap stores the same reference and the loop exits on its first pass.
                    MapMouseDownEventHandler updated = (MapMouseDownEventHandler) Delegate.Remove(source, value);
                    if (ReferenceEquals(Interlocked.CompareExchange<MapMouseDownEventHandler>(ref this.mapMouseDownHandler, updated, source), source))
                    {
                        return;
                    }
                    mapMouseDown = this.mapMouseDownHandler;
                }
            }
        }

        /// <summary>
        /// MapMouseUp handlers are stored in deferredAction, so any code that invokes
        /// deferredAction also runs every MapMouseUp subscriber.
        /// </summary>
        public event Action MapMouseUp
        {
            add
            {
                Action mapMouseUp = this.deferredAction;
                while (true)
                {
                    Action left = mapMouseUp;
                    Action updated = (Action) Delegate.Combine(left, value);
                    // Only a successful swap of deferredAction ends the loop; otherwise the newer
                    // value is read and the handler is appended to it.
                    if (ReferenceEquals(Interlocked.CompareExchange<Action>(ref this.deferredAction, updated, left), left))
                    {
                        return;
                    }
                    mapMouseUp = this.deferredAction;
                }
            }
            remove
            {
                Action mapMouseUp = this.deferredAction;
                while (true)
                {
                    Action left = mapMouseUp;
                    Action source = (Action) Delegate.Remove(left, value);
                    if (ReferenceEquals(Interlocked.CompareExchange<Action>(ref this.deferredAction, source, left), left))
                    {
                        return;
                    }
                    mapMouseUp = this.deferredAction;
                }
            }
        }

        /// <summary>
        /// MapRightClicked uses MapRightClickedEventHandler and stores into mapRightClickedHandler;
        /// the add and remove logic matches MapClicked.
        /// </summary>
        public event MapRightClickedEventHandler MapRightClicked
        {
            add
            {
                MapRightClickedEventHandler mapRightClicked = this.mapRightClickedHandler;
                while (true)
                {
                    MapRightClickedEventHandler source = mapRightClicked;
                    MapRightClickedEventHandler updated = (MapRightClickedEventHandler) Delegate.Combine(source, value);
                    if (ReferenceEquals(Interlocked.CompareExchange<MapRightClickedEventHandler>(ref this.mapRightClickedHandler, updated, source), source))
                    {
                        return;
                    }
                    mapRightClicked = this.mapRightClickedHandler;
                }
            }
            remove
            {
                MapRightClickedEventHandler mapRightClicked = this.mapRightClickedHandler;
                while (true)
                {
                    MapRightClickedEventHandler source = mapRightClicked;
                    // If this removes the last remaining handler, Delegate.Remove returns null and
                    // the field becomes null, which the next add handles because Combine(null,
                    // value) returns value.
                    MapRightClickedEventHandler updated = (MapRightClickedEventHandler) Delegate.Remove(source, value);
                    if (ReferenceEquals(Interlocked.CompareExchange<MapRightClickedEventHandler>(ref this.mapRightClickedHandler, updated, source), source))
                    {
                        return;
                    }
                    mapRightClicked = this.mapRightClickedHandler;
                }
            }
        }

        /// <summary>
        /// RenderBegin handlers take a Map.RenderRequest and are stored in renderBeginHandler,
        /// following the same lock-free add and remove loops.
        /// </summary>
        public event Action<Map.RenderRequest> RenderBegin
        {
            add
            {
                Action<Map.RenderRequest> renderBegin = this.renderBeginHandler;
                while (true)
                {
                    Action<Map.RenderRequest> left = renderBegin;
                    Action<Map.RenderRequest> updated = (Action<Map.RenderRequest>) Delegate.Combine(left, value);
                    // The generic CompareExchange overload keeps the field typed as Action of
                    // Map.RenderRequest, so no cast is needed on the value it returns.
                    if (ReferenceEquals(Interlocked.CompareExchange<Action<Map.RenderRequest>>(ref this.renderBeginHandler, updated, left), left))
                    {
                        return;
                    }
                    renderBegin = this.renderBeginHandler;
                }
            }
            remove
            {
                Action<Map.RenderRequest> renderBegin = this.renderBeginHandler;
                while (true)
                {
                    Action<Map.RenderRequest> left = renderBegin;
                    Action<Map.RenderRequest> source = (Action<Map.RenderRequest>) Delegate.Remove(left, value);
                    if (ReferenceEquals(Interlocked.CompareExchange<Action<Map.RenderRequest>>(ref this.renderBeginHandler, source, left), left))
                    {
                        return;
                    }
                    renderBegin = this.renderBeginHandler;
                }
            }
        }

        /// <summary>
        /// RenderComplete handlers take a Map.RenderResults and are stored in
        /// renderCompleteHandler; these are the last accessors in the file and follow the same
        /// loop.
        /// </summary>
        public event Action<Map.RenderResults> RenderComplete
        {
            add
            {
                Action<Map.RenderResults> renderComplete = this.renderCompleteHandler;
                while (true)
                {
                    Action<Map.RenderResults> left = renderComplete;
                    Action<Map.RenderResults> updated = (Action<Map.RenderResults>) Delegate.Combine(left, value);
                    if (ReferenceEquals(Interlocked.CompareExchange<Action<Map.RenderResults>>(ref this.renderCompleteHandler, updated, left), left))
                    {
                        return;
                    }
                    renderComplete = this.renderCompleteHandler;
                }
            }
            remove
            {
                Action<Map.RenderResults> renderComplete = this.renderCompleteHandler;
                while (true)
                {
                    Action<Map.RenderResults> left = renderComplete;
                    Action<Map.RenderResults> source = (Action<Map.RenderResults>) Delegate.Remove(left, value);
                    // The removal is stored only when renderCompleteHandler still references the
                    // snapshot, so a handler added concurrently is not lost by this unsubscribe.
                    if (ReferenceEquals(Interlocked.CompareExchange<Action<Map.RenderResults>>(ref this.renderCompleteHandler, source, left), left))
                    {
                        return;
                    }
                    // Retry against the current list after losing the race to another writer.
                    renderComplete = this.renderCompleteHandler;
                }
            }
        }
    }
}
