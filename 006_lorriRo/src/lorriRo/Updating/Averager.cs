/*
 * Keeps a moving average over the last Samples values using a circular buffer and a running sum,
 * so each add costs constant time.
 */
namespace lorriRo.Updating
{
    public class Averager
    {
        public int Samples;
        public double Average;

        private int _index;
        private double[] _values;
        private double _sum;
        private double _count;
        private bool _full;

        public Averager(int samples)
        {
            Samples = samples;
            _values = new double[samples];
            _index = 0;
        }

        /// <summary>
        /// After the buffer wraps, the overwritten value leaves the sum; before that, _count grows
        /// to Samples. With 3 samples, adding 1, 2, 3, 4 gives sum 9, count 3, average 3.
        /// </summary>
        public void AddValue(double value)
        {
            if (_full)
            {
                _sum = _sum - _values[_index];
            }
            else
            {
                _count = _count + 1;
            }
            _values[_index] = value;
            _sum = _sum + value;
            _index++;

            if (_index >= Samples)
            {
                _index = 0;
                _full = true;
            }
        }

        public double GetAverage
        {
            get
            {
                // With no values added this is 0/0, which yields NaN.
                return _sum / _count;
            }
        }
    }
}
