/*
 * Sets up per-layer drawing settings for map modes, builds the built-in modes and animates a
 * tap-and-hold ring of dots. SetVectorLayerConfig creates or updates one LayerConfig per vector
 * layer type, and HardCodedMapModes calls it to fill each mode before storing the mode in Modes,
 * keyed by ModeType. TapHoldAnimator runs on a timer and draws a growing ring of dots on the map's
 * shared rendering surface. It raises TapHoldIncrement on each drawn step and TapHoldComplete once
 * the ring closes.
 */
using System.Collections.Generic;
using lorriRo.Core;
using lorriRo.Data;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using static lorriRo.Data.MetaDataResult;

namespace lorriRo
{
  public partial class AviationMap
  {
    public partial class MapMode
    {
      public LayerConfig SetVectorLayerConfig(VectorLayerType type, int maxQuickDrawZoomLevel, int minDrawZoomLevel,
        int maxDrawZoomLevel)
      {
        // Layer types that the map instance has not loaded get no config, and the caller receives
        // null, which is why Preview checks the LandOutline result before using it.
        if (!Instance.vectorLayers.ContainsKey(type)) return null;
        LayerConfig retval;
        // An existing config is reused, so calling this again for the same type overwrites the
        // earlier values instead of adding a second entry.
        if (!VectorLayerConfigs.TryGetValue(type, out retval))
        {
          retval = new LayerConfig();
          VectorLayerConfigs.Add(type, retval);
        }
        retval.SetValues(type, maxQuickDrawZoomLevel, minDrawZoomLevel, maxDrawZoomLevel);
        return retval;
      }
    }

    public class TapHoldAnimator
    {
      public int X;
      public int Y;
      private int CurrentValue;
      private int StartValue;
      private int TimerStartTick;
      private int AnimationDuration;
      private ITimer AnimationTimer;
      internal ThemeBrush NormalBrush = ColorPalette.White;
      internal ThemeBrush ActiveBrush = ColorPalette.Green;
      private int SpareValue;
      private int CircleRadius;
      private int SpareCounter;
      public event TapHoldCompleteEventHandler TapHoldComplete;
      public event TapHoldIncrementEventHandler TapHoldIncrement;
      public delegate void TapHoldCompleteEventHandler(int X, int Y);
      public delegate void TapHoldIncrementEventHandler(int X, int Y, int increment, int maxIncrements);
      private bool isTicking;
      // The dots' offsets from the hold point: nine, clockwise from 12 o'clock on a 40-pixel ring,
      // one more per step, so the ring closes as the hold completes.
      private static List<Point> circlePoints = Enumerable.Range(0, 9).Select(i => new Point(
        (int)Math.Round(40 * Math.Sin(i * 2 * Math.PI / 9)), (int)Math.Round(-40 * Math.Cos(i * 2 * Math.PI / 9)))).ToList();
      private int maxStep;
      private int lastDrawnIndex;

      private Graphics RenderSurface
      {
        get { return AviationMap.Instance._renderingSurface; }
      }

      public bool IsAnimating
      {
        get
        {          
           return AnimationTimer != null && AnimationTimer.Enabled;
        }
      }

      public bool IsCompleted;

      public void StartAnimation(int x, int y)
      {
        IsCompleted = false;
        maxStep = 0;
        this.X = x;
        this.Y = y;
        ResetTimer();
        lastDrawnIndex = 0;
        // With a start of -4 and 40 ms per step, the computed value stays at or below zero until
        // 200 ms have passed, so a brief tap never draws anything.
        StartValue = -4;
        AnimationDuration = 40;
        // The radius gives dots 21 pixels across on small or high-density screens and 17 pixels
        // otherwise, since the rectangle is twice the radius plus one.
        CircleRadius = Constants.IsSmallScreen || FontScaling.isHighDensity ? 10 : 8;
        CurrentValue = StartValue;
        // The timer is created once and reused, so a restart only resets the counters and enables
        // it again.
        if (AnimationTimer == null)
          AnimationTimer = new lorriRo.Application.Timer("animateTimer", 40, OnAnimationTick);
        AnimationTimer.Enabled = true;
      }

      public void ResetTimer()
      {
        TimerStartTick = Environment.TickCount;
      }

      public bool StopAnimation()
      {
        // Returns false when nothing was running, so callers can tell whether a hold was in
        // progress.
        if (!IsAnimating) return false;
        AnimationTimer.Enabled = false;
        CurrentValue = 0;
        // Redrawing the presentation clears the dots, because they are painted straight onto the
        // rendering surface.
        AviationMap.Instance.RefreshPresentation("StopTapAnimation");
        return true;
      }

      private void OnAnimationTick(object sender, EventArgs e)
      {
        if (!AnimationTimer.Enabled) return;

        int elapsed = Environment.TickCount - TimerStartTick;
        // For example, 320 ms after the start, the value is -4 + 320/40 = 4.
        int value = StartValue + elapsed / AnimationDuration;

        if (value == CurrentValue) return;
        if (value <= 0) return;

        // maxStep only grows by one in each DrawCircles call, so the ring gains at most one dot
        // per draw even when ticks arrive late. On the first positive tick maxStep is 0, so dot 0
        // is drawn and maxStep becomes 1.
        if (value > maxStep) value = maxStep;
        CurrentValue = value;

        // This guard keeps a tick that arrives during drawing or an event handler from starting a
        // second draw. CurrentValue is still updated before the guard.
        if (isTicking) return;
        isTicking = true;

        try
        {
          DrawCircles(CurrentValue);

          // The maximum passed is 8 because the ring's ninth dot, index 8, is the last one.
          if (TapHoldIncrement != null) TapHoldIncrement(X, Y, CurrentValue, 8);

          // if it's completed, throw the event
          if (CurrentValue >= 8 && !IsCompleted)
          {
            IsCompleted = true;
            if (TapHoldComplete != null) TapHoldComplete(X, Y);
          }
        }
        catch (Exception ex)
        {
          // Errors from drawing or from the event handlers are logged and swallowed, so the timer
          // keeps running. The finally block clears isTicking so that later ticks can still draw.
          Log.Error("TapAnimator.Exception: OpenGL Context lost.", ex);
        }
        finally
        {
          isTicking = false;
        }
      }      

      private static List<Point> CirclePoints { get { return circlePoints; } }

      /// <summary>
      /// Redraws the current ring, for example after the map repaints. Like each DrawCircles call,
      /// it also raises maxStep by one.
      /// </summary>
      public bool Draw()
      {
        return DrawCircles(CurrentValue);
      }

      private bool DrawCircles(int ticks)
      {
        if (!IsAnimating) return false;

        Rectangle rect = default(Rectangle);
        int iterationsToReach = ticks;
        int maxTicks = 8;
        // Caps the index at 8 and then at the last point in the list, so dot indexes never run
        // past the nine ring points.
        if (iterationsToReach > maxTicks)
          iterationsToReach = maxTicks;

        maxStep++;

        if (iterationsToReach >= CirclePoints.Count)
          iterationsToReach = CirclePoints.Count - 1;
        using (Graphics gr = RenderSurface)
        {
          // The dots turn to the active brush from step 7 on, one step before completion.
          ThemeBrush circleBrush = (CurrentValue >= 7 ? ActiveBrush : NormalBrush);
          for (int looper = 0; looper <= iterationsToReach; looper++)
          {
            Point tick = CirclePoints[looper];
            // The rectangle is centred on the hold point plus the dot's ring offset. Each dot is
            // filled and then outlined in black.
            rect = new Rectangle(X + tick.X - CircleRadius, Y + tick.Y - CircleRadius, CircleRadius * 2 + 1, CircleRadius * 2 + 1);
            gr.FillEllipse((SolidBrush)circleBrush, rect);
            gr.DrawEllipse((Pen)MapStyleCatalog.BlackPen1, rect);
          }
        }

        lastDrawnIndex = iterationsToReach;

        return true;
      }
    }

    public partial class HardCodedMapModes
    {
      /// <summary>
      /// Dictionary.Add throws on a duplicate key, so each ModeType may be registered only once.
      /// Calling this again while Modes already holds these modes throws.
      /// </summary>
      public static Dictionary<ModeType, MapMode> Defaults()
      {
        RegisterMode(new MapMode(ModeType.VFR, "CLEAN", Map.ProjectionType.Mercator2, ConfigureLayers));
        RegisterMode(LowIFR());
        RegisterMode(HighIFR());
        RegisterMode(CustomMode());
        RegisterMode(Vector());
        RegisterMode(Preview());
        RegisterMode(NonGeorefPlates());
        RegisterMode(new MapMode(ModeType.InstrumentsPanel, "Instruments Panel", Map.ProjectionType.Mercator2));
        return Modes;
      }

      private static void RegisterMode(MapMode mode)
      {
        Modes.Add(mode.ModeType, mode);
      }

      public static MapMode NonGeorefPlates()
      {
        // The mode label includes the plate georeference version, and the mode is kept out of the
        // menu.
        var retval = new MapMode(ModeType.NonGeorefPlates, "Non-GeoRef Plates (v" + Constants.PlateGeoRefVersion + ")", Map.ProjectionType.Mercator)
        {
          VisibleInMenu = false
        };

        retval.SetVectorLayerConfig(VectorLayerType.PlateOverlay, true, 0, 99);
        retval.SetVectorLayerConfig(VectorLayerType.SketchPlate, true);
        retval.SetVectorLayerConfig(VectorLayerType.SketchPad, true);
        retval.SetVectorLayerConfig(VectorLayerType.Traffic, 19, 0, 22);
        retval.SetVectorLayerConfig(VectorLayerType.RouteAlt, false, 0, 99);
        retval.SetVectorLayerConfig(VectorLayerType.Route, true, 0, 99);

        retval.SetVectorLayerConfig(VectorLayerType.Airplane, true);

        return retval;
      }

      public static MapMode Preview()
      {

        var retval = new MapMode(ModeType.Preview, "Preview Mode", Map.ProjectionType.Mercator);

        // With high-resolution hydro data, one Hydro layer covers water. Otherwise the
        // NorthAmerica and Water layers are configured instead.
        if (Constants.UseHighResHydroData)
          retval.SetVectorLayerConfig(VectorLayerType.Hydro, 19);
        else
        {
          retval.SetVectorLayerConfig(VectorLayerType.NorthAmerica, false);
          retval.SetVectorLayerConfig(VectorLayerType.Water, 20, 0, 99);
        }

        retval.SetVectorLayerConfig(VectorLayerType.Procedures, true, 8, 20);
        retval.SetVectorLayerConfig(VectorLayerType.States, true, 13, 99);
        var outline = retval.SetVectorLayerConfig(VectorLayerType.LandOutline, true, 13, 99);
        if (outline != null)
        {          
          // This flag is set only when the LandOutline layer is loaded, because
          // SetVectorLayerConfig returns null otherwise.
          outline.ShowInQuickdrawOnly = true;
        }

        // set things to global visibility level
        retval.SetVectorLayerConfig(VectorLayerType.Warning, 21, 0, 22);
        retval.SetVectorLayerConfig(VectorLayerType.MOA, true, 0, 23);
        retval.SetVectorLayerConfig(VectorLayerType.Alert, 20, 0, 22);
        retval.SetVectorLayerConfig(VectorLayerType.Restricted, 20, 0, 22);
        retval.SetVectorLayerConfig(VectorLayerType.Prohibited, 20, 0, 22);
        retval.SetVectorLayerConfig(VectorLayerType.ClassB, true, 0, 99);
        retval.SetVectorLayerConfig(VectorLayerType.ClassC, true, 0, 99);
        retval.SetVectorLayerConfig(VectorLayerType.ClassD, true, 0, 20);
        retval.SetVectorLayerConfig(VectorLayerType.TFR, 21, 0, 22);
        retval.SetVectorLayerConfig(VectorLayerType.TFRStadium, 21, 0, 21);
        retval.SetVectorLayerConfig(VectorLayerType.METs, true, 14, 99);
        retval.SetVectorLayerConfig(VectorLayerType.AdsbMETs, true, 14, 99);
        retval.SetVectorLayerConfig(VectorLayerType.Airport, true, 0, 19);
        retval.SetVectorLayerConfig(VectorLayerType.RouteAlt, false, 0, 99);
        retval.SetVectorLayerConfig(VectorLayerType.Route, true, 0, 99);
        retval.SetVectorLayerConfig(VectorLayerType.Airplane, true);
        return retval;
      }

    }
  }
}
