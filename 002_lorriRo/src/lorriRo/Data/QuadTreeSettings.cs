/*
 * Defines four preset levels of quad tree detail and groups them into arrays. Each coarser level
 * uses a larger minimum quad size and larger caches.
 */
namespace lorriRo.Data
{
    public class QuadTreeSettings
    {
        /// <summary>
        /// The node cache comes to 2000, half the site cache.
        /// </summary>
        public static readonly QuadTreeSettings VeryLowResolution = new QuadTreeSettings()
        {
            MinQuadSize = 0.07,
            SiteCacheSize = 4000,
            NodeCacheSize = 4000 / 2,
        };

        public static readonly QuadTreeSettings LowResolution = new QuadTreeSettings()
        {
            MinQuadSize = 0.04,
            SiteCacheSize = 1000,
            NodeCacheSize = 800,
        };

        public static readonly QuadTreeSettings MediumResolution = new QuadTreeSettings()
        {
            MinQuadSize = 0.012,
            SiteCacheSize = 400,
            NodeCacheSize = 400,
        };

        public static readonly QuadTreeSettings HighResolution = new QuadTreeSettings()
        {
            MinQuadSize = 0.004,
            SiteCacheSize = 200,
            NodeCacheSize = 200,
        };

        /// <summary>
        /// Both arrays list the presets finest first; the three-level set leaves out the very low
        /// level.
        /// </summary>
        public static readonly QuadTreeSettings[] FourDetailSet = new QuadTreeSettings[]
        {
            HighResolution,
            MediumResolution,
            LowResolution,
            VeryLowResolution,
        };

        public static readonly QuadTreeSettings[] ThreeDetailSet = new QuadTreeSettings[]
        {
            HighResolution,
            MediumResolution,
            LowResolution,
        };

        /// <summary>
        /// These defaults match the medium preset. SplitCountThreshold is the same for every preset
        /// because none of them sets it.
        /// </summary>
        public int SplitCountThreshold = 5;
        public double MinQuadSize = 0.012;
        public int SiteCacheSize = 400;
        public int NodeCacheSize = 400;
    }
}
