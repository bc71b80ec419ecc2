namespace lorriRo.Data
{
  using System;
  using System.Collections.Generic;


  /// <summary>The set of things that need to be exposed by all QuadTree
  /// classes.  Facilitates functions like performance diagnostics which
  /// operate across all QuadTree objects and stay up to date with client
  /// code changes.
  /// </summary>
  public static class SectorTreeRegistry
  {
    /// <summary>How long we should wait between SectorTree cache cleanings.
    /// </summary>
    public static int TimeBetweenCacheCleaning = 3000;
    /// <summary>When was the last time we did a complete cache cleaning.
    /// </summary>
    private static int lastCacheCleaning;

    /// <summary>Set of QuadTrees we have created which we could not clear
    /// up via the garbage collector.  Only required for diagnostics.
    /// </summary>
    public static List<ISectorTreeDiagnostics> SectorTrees =
      new List<ISectorTreeDiagnostics>();

    /// <summary>Call Disable() for all active QuadTrees.</summary>
    public static void DisableActiveQuadTrees()
    {
      // Disabled trees keep every loaded node and report not ready, which also makes CleanCaches
      // skip them.
      foreach (ISectorTreeDiagnostics t in SectorTrees)
      {
        t.Disable();
      }
    }

    /// <summary>Call Enable() for all active QuadTrees.</summary>
    public static void EnableActiveQuadTrees()
    {
      foreach (ISectorTreeDiagnostics t in SectorTrees)
      {
        t.Enable();
      }
    }

    /// <summary>Clean the caches of all QuadTrees.  Checking whether
    /// TimeBetweenCacheCleaning has passed between calls.
    /// </summary>
    public static void CleanCaches()
    {
      int tickCount = Environment.TickCount;
      // The second test catches Environment.TickCount wrapping to negative after about 24.9 days;
      // without it cleaning would stop until the count climbed past the old value again.
      if (tickCount >= lastCacheCleaning + TimeBetweenCacheCleaning ||
          tickCount < lastCacheCleaning)
      {
        // Iterates the live list, so a tree registering or unregistering inside CleanCache or
        // Disable would throw InvalidOperationException.
        foreach (ISectorTreeDiagnostics qt in SectorTrees)
        {
          // Trees not ready for use are skipped; their caches stay untouched until a later pass
          // after they become ready.
          if (qt.IsReadyForUse)
          {
            // Passing the tick count read once keeps every tree in one pass on the same time
            // reference.
            qt.CleanCache(false, tickCount);
          }
        }
        // The timestamp moves only when a pass runs, so calls in between are cheap no-ops.
        lastCacheCleaning = tickCount;
      }
    }

    /// <summary>The set of things that need to be exposed by all QuadTree
    /// classes.  Facilitates functions like performance diagnostics which
    /// operate across all QuadTree objects and stay up to date with client
    /// code changes.
    /// </summary>
    public interface ISectorTreeDiagnostics : IHasByteSize
    {
      /// <summary>Name of the quadtree which is useful in debugging.
      /// </summary>
      string Name { get; }

      /// <summary>Clean the cache of this QuadTree, releasing any QuadTreeNode's
      /// objects that can be released.
      /// </summary>
      /// <param name="forced">Whether to clean the cache even if the current
      /// creation/clear burden (speed) is undesirable.
      /// </param>
      /// <param name="tickCount">System.Environment.TickCount.</param>
      void CleanCache(bool forced, int tickCount);

      /// <summary>The number of nodesLoaded across all depths.</summary>
      int LoadedSectorCount { get; }

      /// <summary>The number of items currently loaded.</summary>
      int LoadedItemCount { get; }

      /// <summary>The number of kilobytes currently loaded.</summary>
      long LoadedDataKB { get; }


      /// <summary>
      /// Typed as object so callers can show any summary without depending on the tree's own types.
      /// </summary>
      object ContentSummary { get; }

      object LastSearchStatistics { get; }

      /// <summary>Keep all nodesLoaded, and create any new ones as required.
      /// IsReady continues to return false.
      /// </summary>
      void Disable();

      /// <summary>Allow nodesLoaded to be released.</summary>
      void Enable();

      /// <summary>IsReady with respect to creation/clear.</summary>
      bool IsReadyForUse { get; }
    }
  }
}
