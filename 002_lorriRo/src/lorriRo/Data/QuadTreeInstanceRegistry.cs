/*
 * Keeps a shared list of registered quad trees so callers can switch every one of them off or on
 * together and clean their caches on a timer. CleanCaches can be called often, but it only tells
 * each tree to clean (not forced, with the current tick count) once the set interval has passed.
 */
using System;
using System.Collections.Generic;

namespace lorriRo.Data
{
    public static class QuadTreeInstanceRegistry
    {
        public static List<IQuadTreeDiagnostics> QuadTrees = new List<IQuadTreeDiagnostics>();

        public static void DisableActiveQuadTrees()
        {
            foreach (IQuadTreeDiagnostics quadTreeDiagnostic in QuadTrees)
            {
                quadTreeDiagnostic.Disable();
            }
        }

        public static void EnableActiveQuadTrees()
        {
            foreach (IQuadTreeDiagnostics quadTreeDiagnostic in QuadTrees)
            {
                quadTreeDiagnostic.Enable();
            }
        }

        /// <summary>
        /// Starts at 0, so the first cleaning waits until the tick count reaches 30000 ms.
        /// </summary>
        private static int LastCacheCleaning = 0;

        public static int TimeBetweenCacheCleaning = 30 * 1000;

        public interface IQuadTreeDiagnostics : IHasByteSize
        {
            string Name { get; }

            object GetSiteCacheDiagnostics();
            object GetNodeCacheDiagnostics();
            void CleanCache(bool forced, int tickCount);
            void Disable();
            void Enable();
        }

        public static void CleanCaches()
        {
            var now = Environment.TickCount;

            // the counter has been reset (TickCount overflow yields negative numbers)
            if (now < LastCacheCleaning || now >= LastCacheCleaning + TimeBetweenCacheCleaning)
            {
                // Example: with the last cleaning at 40000, a call at 55000 is skipped and one at
                // 70000 cleans; a tick count below the last value also cleans.
                foreach (IQuadTreeDiagnostics quadTreeDiagnostic in QuadTrees)
                {
                    quadTreeDiagnostic.CleanCache(false, now);
                }
                LastCacheCleaning = now;
            }
        }
    }
}
