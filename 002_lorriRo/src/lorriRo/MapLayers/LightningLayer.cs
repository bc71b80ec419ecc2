/*
 * Draws lightning strikes as bitmap sprites onto a map's base image. Initialize loads the sprite
 * sets once into static arrays shared by all instances and registers the layer as Instance, so it
 * must run before Render. Sprites sit in a two-level table: the first index picks the normal or
 * flash-brightened set, the second picks the plain image (0) or its halo (1). During Render every
 * source sprite and the destination image are locked, strikes inside the visible area are
 * alpha-blended at their projected screen positions, and all locks are released in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using lorriRo.Data;
using lorriRo.Adsb;
using System.Drawing;
using System.Drawing.Imaging;

namespace lorriRo.MapLayers
{
    public class LightningLayer : Map.VectorLayer
    {
        /// <summary>
        /// Indexed [brightness][image]: brightness 0 is the normal set and 1 the "_brightness10"
        /// set; image 0 is the plain strike sprite and 1 its halo.
        /// </summary>
        private static Bitmap[][] _DischargeResources;
        /// <summary>
        /// Same layout as _DischargeResources, loaded from the "_negative" file variants and used
        /// for strikes whose IsPositive is false.
        /// </summary>
        private static Bitmap[][] _NegativeDischargeResources;

        /// <summary>
        /// Strikes drawn by the next Render; null or empty makes Render return before locking
        /// anything.
        /// </summary>
        public List<LightningResult> Strikes;
        /// <summary>
        /// Selects the brightness set in Render: true reads index 1, false index 0.
        /// </summary>
        public bool IsFlashOn;

        private static LightningLayer _Instance;
        public static LightningLayer Instance
        {
            get { return _Instance; }
            private set { _Instance = value; }
        }

        public LightningLayer(AdsbDevice device)
            : base(Map.VectorLayer.Type.Lightning)
        {

        }

        public void Initialize()
        {
            // A second call on the registered instance does nothing, so nothing is reloaded.
            if (Instance == this)
            {
                return;
            }

            // Because the check is on a static field, only the first layer to initialize reads the
            // files; later instances reuse the same bitmaps and just take over Instance.
            if (_DischargeResources == null)
            {
                _DischargeResources = new Bitmap[2][];
                _DischargeResources[0] = _ImagesChangeWithBrightness("");                
                _DischargeResources[1] = _ImagesChangeWithBrightness("_brightness10");

                _NegativeDischargeResources = new Bitmap[2][];
                _NegativeDischargeResources[0] = _ImagesChangeWithBrightness("_negative");
                _NegativeDischargeResources[1] = _ImagesChangeWithBrightness("_negative_brightness10");
            }

            Instance = this;
        }

        /// <summary>
        /// Loads a two-element array, plain sprite first and halo second; for "_negative" that is
        /// LightningStrikes_negative.png and LightningStrikes_negative_halo.png under
        /// Constants.ImagesDir. A missing file makes the Bitmap constructor throw.
        /// </summary>
        private Bitmap[] _ImagesChangeWithBrightness(string brightnessString)
        {
            string strikesFilename = Constants.ImagesDir + @"\LightningStrikes" + brightnessString + ".png";
            string strikesHaloFilename = Constants.ImagesDir + @"\LightningStrikes" + brightnessString + "_halo.png";


            return new Bitmap[] { new Bitmap(strikesFilename), new Bitmap(strikesHaloFilename) };
        }

        /// <summary>
        /// Locks every bitmap read-only in Bitmaps.PixelFormat and returns the lock data at
        /// matching indices; each call must be paired with ReleaseBitmapData on the same array
        /// before those bitmaps are locked again.
        /// </summary>
        public BitmapData[] GetBitmapData(Bitmap[] bitmaps)
        {
            BitmapData[] datas = new BitmapData[bitmaps.Length];
            for (int i = bitmaps.Length - 1; i >= 0; i--)
            {
                Bitmap bitmap = bitmaps[i];
                datas[i] = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height)
                    , ImageLockMode.ReadOnly
                    , Bitmaps.PixelFormat);
            }
            return datas;
        }

        /// <summary>
        /// Unlocks each bitmap whose matching data entry is not null, so a partly filled data array
        /// is accepted.
        /// </summary>
        public void ReleaseBitmapData(Bitmap[] bitmaps, BitmapData[] datas)
        {
            for (int i = bitmaps.Length - 1; i >= 0; i--)
            {
                Bitmap bitmap = bitmaps[i];
                BitmapData data = datas[i];
                if(data != null)
                {
                    bitmap.UnlockBits(data);
                }
            }
        }

        public override void Render(Map map)
        {
            if (Strikes == null || Strikes.Count == 0)
            {
                return;
            }

            // Example: with IsFlashOn true both sprite tables are read at index 1, the
            // "_brightness10" files.
            int bright;
            if (this.IsFlashOn)
            {
                bright = 1;
            }
            else
            {
                bright = 0;
            }

            Bitmap[] dischargeResources = _DischargeResources[bright];
            Bitmap[] negativeDischargeResources = _NegativeDischargeResources[bright];

            BitmapData[] dischargeData = GetBitmapData(dischargeResources);
            BitmapData[] negativeDischargeData = GetBitmapData(negativeDischargeResources);

            // Strikes outside the map's extended bounding rectangle are skipped before projection.
            GeoRectangle currentArea = AviationMap.Instance.CurrentMap.MapInfo.ExtendedGeoMbr;
            Graphics gr = map.ImageManager.BaseImageG;
            Bitmap img = map.ImageManager.BaseImage;
            // The destination stays locked write-only for the whole loop so AlphaBlend can write
            // its pixels directly.
            BitmapData destinationBitmapData = img.LockBits(new Rectangle(0,0,img.Width,img.Height), ImageLockMode.WriteOnly, Bitmaps.PixelFormat);
            
            try
            {
                // Two passes over Strikes: the first (drawNegative false) blends only strikes with
                // IsPositive false; if any strike was skipped, negativeFound triggers a second
                // pass with drawNegative true that blends the IsPositive strikes, so those land on
                // top.
                bool drawNegative = false;
                bool negativeFound = false;
                while (true)
                {
                    foreach (LightningResult result in this.Strikes)
                    {
                        if (result.IsPositive != drawNegative)
                        {
                            negativeFound = true;
                            continue;
                        }

                        Coordinate coord = result.Location.GetCoord();
                        if (currentArea.ContainsCoord(coord))
                        {
                            int x;
                            int y;
                            map.Projection.CoordToScreenXY(coord, out x, out y);
                            int brite;
                            // StrikesIndex 0 or 1 selects the plain sprite; 2 or more selects the
                            // halo, index 1 of the chosen set.
                            if(result.StrikesIndex < 2)
                            {
                                brite = 0;
                            }
                            else
                            {
                                brite = 1;
                            }

                            int strikesCounter = brite;
                            Bitmap dischargedResource;
                            BitmapData dischargeBitmapData;
                            if (result.IsPositive)
                            {
                                #region Positive

                                dischargedResource = dischargeResources[strikesCounter];
                                dischargeBitmapData = dischargeData[strikesCounter];

                                if (drawNegative)
                                {
                                    ImageUtility.AlphaBlend(img, destinationBitmapData, dischargedResource, dischargeBitmapData, x, y, 256, Color.Magenta);
                                }
                                else
                                {
                                    ImageUtility.AlphaBlend(img, destinationBitmapData, dischargedResource, dischargeBitmapData, x, y, 256, Color.Magenta);
                                }

                                #endregion 
                            }
                            else
                            {
                                #region Negative
                                dischargedResource = negativeDischargeResources[strikesCounter];
                                dischargeBitmapData = negativeDischargeData[strikesCounter];

                                if (drawNegative)
                                {
                                    ImageUtility.AlphaBlend(img, destinationBitmapData, dischargedResource, dischargeBitmapData, x, y, 256, Color.Magenta);
                                }
                                else
                                {
                                    ImageUtility.AlphaBlend(img, destinationBitmapData, dischargedResource, dischargeBitmapData, x, y, 256, Color.Magenta);
                                }
                                #endregion 
                            }
                        }
                    }

                    // Stops after the second pass, or after the first if no strike was skipped in
                    // it.
                    if (drawNegative || !negativeFound)
                    {
                        break;
                    }
                    else
                    {
                        drawNegative = true;
                    }
                }
            }
            finally
            {
                // Runs even if blending throws: the destination is unlocked first, then both
                // sprite sets.
                if (destinationBitmapData != null)
                {
                    img.UnlockBits(destinationBitmapData);
                }

                ReleaseBitmapData(dischargeResources, dischargeData);
                ReleaseBitmapData(negativeDischargeResources, negativeDischargeData);
            }
        }
    }
}
