/*
 * Animates numeric values, such as gauge hand angles, from their current value toward a target
 * that callers set, in one of two modes. Each instance adds itself to a shared static list when it
 * is built, and UpdateAllInstances steps every listed value at most once per 60 ms of application
 * time. Linear values cover a target change in a fixed number of equal steps. Accelerated values
 * close a fixed fraction of the remaining gap on each step, finish exactly once inside a
 * threshold, and are shared by name. Callers write TargetValue and read CurrentValue, and
 * SnapToTarget skips the animation.
 */
using System;
using System.Collections.Generic;

namespace lorriRo.MapControls
{
    /// <summary>
    /// A generalized animation value.  Supports 'linear interpolation' or 'Acceleration(brakes) interpolation'.
    /// </summary>
    public class AnalogValue
    {
        /// <summary>
        /// If called before _nextUpdateTime it returns without stepping anything; otherwise it sets
        /// the next allowed time 60 ms ahead and steps every registered value once, so calling it
        /// every frame still gives each value at most one step per 60 ms.
        /// </summary>
        public static void UpdateAllInstances()
        {
            if (Time.ApplicationTime >= _nextUpdateTime)
            {
                _nextUpdateTime = Time.ApplicationTime + Time.FromMilliseconds(60);
            }
            else
            {
                return;
            }
            foreach (AnalogValue value in Instances)
            {
                value.Update();
            }
        }
        /// <summary>
        /// Starts at the minimum time so that the first call to UpdateAllInstances steps the
        /// values.
        /// </summary>
        private static Time _nextUpdateTime = Time.MinimumValue;
        /// <summary>
        /// The constructor adds to this list, and both UpdateAllInstances and GetInstance walk it.
        /// </summary>
        public static List<AnalogValue> Instances = new List<AnalogValue>();
        #region Properties
        private double _CurrentValue;
        public double TargetValue;
        private string _Name;
        /// <summary>
        /// The last target that the update logic has taken up; when TargetValue differs from it,
        /// the update treats that as a new target.
        /// </summary>
        private double _SnapTargetValue;
        private bool _IsLinear;
        /// <summary>
        /// The per-step increment for linear mode; it keeps the sign of the gap, so it can be
        /// negative.
        /// </summary>
        private double _MaxAbsDelta;
        private double _IncrementRatio;
        private int _IncrementCount;
        private int _RemainingIncrementCount;
        private double _AccelerationRatio;
        private double _BrakeRatio;
        private double _SnapThreshold;
        /// <summary>
        /// An optional cap on each step in accelerated mode; zero turns the cap off.
        /// </summary>
        public double MaxAbsDelta;
        #endregion Properties

        public double CurrentValue
        {
            get
            {
                return _CurrentValue;
            }
            private set
            {
                _CurrentValue = value;
            }
        }
        public string Name
        {
            get
            {
                return _Name;
            }
            private set
            {
                _Name = value;
            }
        }
        #region Public members
        /// <summary>
        /// Marks TargetValue and _SnapTargetValue as not yet set, so the first real target is
        /// jumped to instead of being animated from zero.
        /// </summary>
        private const double NotSnapped = 0.4242424242424242d;                                                      //This could actually happen for real... TargetValue==_SnapTargetValue.
        #endregion
        #region SnapToTarget
        /// <summary>
        /// Instantly snap CurrentValue to TargetValue.
        /// </summary>
        public void SnapToTarget()
        {
            CurrentValue = TargetValue;
            // Recording the target as taken up keeps the next Update from seeing it as a new
            // target and starting a linear animation toward where the value already is.
            _SnapTargetValue = TargetValue;
        }
        #endregion SnapToTarget
        #region CreateLinear
        /// <summary>
        /// Always builds a new instance, even when one with this name is already registered. With
        /// incrementCount 20 the step ratio is 0.05, so each target change is covered in 20
        /// updates, which takes at least 1.2 s when UpdateAllInstances drives it.
        /// </summary>
        public static AnalogValue CreateLinear(string name, int incrementCount)
        {
            AnalogValue _analogValue = new AnalogValue(name);
            {
                _analogValue._IncrementCount = incrementCount;
                _analogValue._IncrementRatio = 1d / _analogValue._IncrementCount;
                _analogValue._IsLinear = true;
            }
            return _analogValue;
        }
        #endregion CreateLinear

        /// <summary>
        /// Returns the registered instance with this name if one exists, and then the ratio and
        /// threshold arguments are ignored. Otherwise it creates a new one. The brake ratio is the
        /// complement of the acceleration ratio, so each easing step is a weighted average of the
        /// target and the current value.
        /// </summary>
        public static AnalogValue CreateAccelerated(string name, double acclerationRatio, double snapThreshold)
        {
            AnalogValue _analogValue = GetInstance(name); if (_analogValue == null)
            {
                _analogValue = new AnalogValue(name); _analogValue._IsLinear = false;
                _analogValue._AccelerationRatio = acclerationRatio;
                _analogValue._BrakeRatio = 1 - acclerationRatio;
                _analogValue._SnapThreshold = snapThreshold;
            }
            return _analogValue;
        }
        /// <summary>
        /// A linear search that returns the first instance with a matching name, or null if none
        /// matches.
        /// </summary>
        private static AnalogValue GetInstance(string name)
        {
            foreach (AnalogValue analogValue in Instances)
            {
                if (analogValue.Name == name)
                {
                    return analogValue;
                }
            }
            return null;
        }
        /// <summary>
        /// The value starts at zero with both targets set to the sentinel, so updates do nothing
        /// until TargetValue is first written.
        /// </summary>
        private AnalogValue(string name)
        {
            Name = name;
            TargetValue = NotSnapped;
            _SnapTargetValue = NotSnapped;
            CurrentValue = 0d;
            Instances.Add(this);
        }
        ~AnalogValue()
        {
            Instances.Remove(this);
        }
        public override string ToString()
        {
            return "{AnalogValue:" + Name + "Current:" + CurrentValue + " Target:" + TargetValue + "}";
        }
        public void Update()
        {
            if (_IsLinear)
            {
                UpdateLinear();
            }
            else
            {
                UpdateAccelerated();
            }
        }
        #region UpdateLinear
        private void UpdateLinear()
        {
            double _localTargetValue = TargetValue;
            double _localSnapTargetValue = _SnapTargetValue;
            if (_localTargetValue != _localSnapTargetValue)
            {
                if (_SnapTargetValue == NotSnapped)
                {
                    _RemainingIncrementCount = 0;
                    CurrentValue = TargetValue;             //Snap(Set the value) to the target value. 
                }
                else
                {
                    // The step is a fixed fraction of the gap at the moment the target changes;
                    // for example, current 0, target 1 and count 20 give a step of 0.05. If the
                    // target changes in the middle of an animation, the step is worked out again
                    // from the current position and the count starts over.
                    _MaxAbsDelta = _IncrementRatio * (TargetValue - CurrentValue);
                    _RemainingIncrementCount = _IncrementCount;
                }
                _SnapTargetValue = TargetValue;
            }
            else if (_localSnapTargetValue == NotSnapped)
            {
                // No target has been set yet, so there is nothing to animate.
                return;
            }
            // Traced for count 20: the first 19 updates add the step (0 up to 0.95), and the 20th
            // assigns the target exactly, so floating-point drift never leaves the value short of
            // the target.
            if (_RemainingIncrementCount > 0)
            {
                _RemainingIncrementCount--;
                if (_RemainingIncrementCount > 0)
                {
                    CurrentValue += _MaxAbsDelta;
                }
                else
                {
                    CurrentValue = TargetValue;
                }
            }
        }
        #endregion UpdateLinear
        #region UpdateAccelerated
        private void UpdateAccelerated()
        {
            double localTargetValue = TargetValue;
            double localCurrentValue = CurrentValue;

            // The value is already at the target, so there is no work.
            if (localTargetValue == localCurrentValue)
            {
                return;
            }
            // This is the first target ever set, so the value jumps there instead of easing up
            // from zero.
            if (_SnapTargetValue == NotSnapped)
            {
                //Snap to the target value.
                CurrentValue = TargetValue;
            }
            _SnapTargetValue = TargetValue;
            double _absDelta = Math.Abs(TargetValue - CurrentValue);
            // Inside the threshold the value is set to the target exactly; without this, the
            // easing below would keep approaching the target without ever reaching it.
            if (_absDelta < _SnapThreshold)
            {
                //Snap to the target value.
                CurrentValue = TargetValue;
                return;
            }
            // When a cap is set and the gap is larger than the cap, the value moves a fixed
            // twice-the-cap amount toward the target instead of easing.
            if (MaxAbsDelta != 0d && _absDelta > MaxAbsDelta)
            {
                if (CurrentValue < TargetValue)
                {
                    CurrentValue += MaxAbsDelta * 2;
                }
                else
                {
                    CurrentValue -= MaxAbsDelta * 2;
                }
                return;
            }
            // Easing step: with ratio 0.25, current 0 and target 100, the value becomes 25, then
            // 43.75, then 57.8125, closing a quarter of the remaining gap on each update.
            CurrentValue = _AccelerationRatio * TargetValue + _BrakeRatio * CurrentValue;
        }
        #endregion UpdateAccelerated
    }
}
