/*
 * Builds a fresh DataUpdateManager per run and wires its Preparing and Finalized events to stop
 * and restart the owner's aircraft rendering before loading a manifest. RunUpdateFlow loads the
 * pending manifest, marks the request completed or failed, queues a TFR update two seconds after
 * success and releases the manager. RunScheduledRefresh loads the cached manifest and, on success,
 * moves the owner's paint time ahead.
 */
using System;

internal partial class MapOverlayManager
{
    private sealed partial class RenderingRequestState
    {
        internal void RunUpdateFlow()
        {
            Aircraft = new DataUpdateManager();
            // Handlers are attached before the load call, so any event raised during loading
            // reaches the owner.
            Aircraft.Preparing += Owner.StopAircraftRendering;
            Aircraft.Finalized += Owner.StartAircraftRendering;
            Owner.lastStatusMessage = StringTable.Lookup(317637);
            if (Aircraft.LoadPendingManifest())
            {
                IsCompleted = true;
                MapOverlayManager.LastUpdateTime2 = lorriRo.Time.UtcNow;
                lorriRo.Platform.Instance.ExecuteDelayedAction(lorriRo.Time.FromSeconds(2), new Action(lorriRo.Airspace.TFR.UpdatesDatabase.Instance.OnTFRDataUpdated));
            }
            else
            {
                HasFailed = true;
            }
            if (Aircraft != null)
            {
                Aircraft.ReleaseInstance();
            }
        }

        internal void RunScheduledRefresh()
        {
            Aircraft = new DataUpdateManager();
            Aircraft.Preparing += Owner.StopAircraftRendering;
            Aircraft.Finalized += Owner.StartAircraftRendering;
            Owner.lastStatusMessage = StringTable.Lookup(317648);
            if (Aircraft.LoadCachedManifest())
            {
                // Six hours past the current application time.
                Owner.lastPaintTime = lorriRo.Time.ApplicationTime + lorriRo.Time.FromHours(6);
                lorriRo.FBO.RefreshDatabaseTimeStamp();
            }
        }
    }
}
