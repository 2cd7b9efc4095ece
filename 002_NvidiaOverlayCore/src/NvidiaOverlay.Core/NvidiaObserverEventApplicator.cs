/*
 * Sends each event to the observer state store. If an overlay store was supplied and the event
 * carries a runtime flag, the kinds ir-on, ir-off, snapshot and observer-connected are also passed
 * to the overlay store as a runtime observation whose source is "observer:" plus the kind.
 */
namespace NvidiaOverlay.Core;

internal sealed class NvidiaObserverEventApplicator
{
    private readonly NvidiaObserverStateStore _observerStore;
    private readonly OverlayStateStore? _overlayStore;

    public NvidiaObserverEventApplicator(
        NvidiaObserverStateStore observerStore,
        OverlayStateStore? overlayStore = null)
    {
        _observerStore = observerStore;
        _overlayStore = overlayStore;
    }

    public void Apply(NvidiaObserverEvent evt)
    {
        // The overlay forwarding below does not depend on whether the observer store accepted the
        // event; that store drops stale sequences on its own.
        _observerStore.Apply(evt);

        if (_overlayStore == null || evt.RuntimeRunning is null)
        {
            return;
        }

        if (evt.Kind != "ir-on" &&
            evt.Kind != "ir-off" &&
            evt.Kind != "snapshot" &&
            evt.Kind != "observer-connected")
        {
            return;
        }

        _overlayStore.ApplyRuntimeObservation(
            evt.RuntimeRunning.Value,
            evt.Timestamp,
            "observer:" + evt.Kind,
            evt.RawKind,
            evt.Confidence,
            evt.EvidenceId,
            evt.SourceBuild);
    }
}
