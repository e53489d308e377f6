using System;
using System.Collections.Generic;
using System.Linq;

namespace WaterRocketGroundStation
{
    /// <summary>
    /// The control-quality figures of one axis, one row of the analysis table: overshoot (%), rise
    /// and settling time (s), steady value (mean of the last 10 %), largest error, RMSE, IAE and
    /// ISE of the error, largest PWM deviation (µs / 4 from the centre) and PWM saturation time
    /// (s), and the measured delay (s). NaN means "no data" and shows as NULL. Grade is the short
    /// verdict from the RMSE.
    /// </summary>
    public class Metric
    {
        public string Axis;
        public double Overshoot, Rise, Settle, Steady, MaxError, Rmse, Iae, Ise, MaxServo, Saturation, Delay;
        public string Grade;
    }

    /// <summary>One raw data file of the dataset scan with its per-axis metrics (roll, pitch, yaw).</summary>
    public class DatasetFileAnalysis
    {
        public string FilePath;
        /// <summary>Files of the same experiment (same name apart from the final N1, N2, ...) share the key.</summary>
        public string GroupKey;
        public List<Sample> Data;
        public Metric[] Metrics;
        /// <summary>True when the file was recorded in guidance mode (tracking a changing setpoint).</summary>
        public bool Guided;
        /// <summary>Last sample time minus first, in seconds.</summary>
        public double Duration;
    }
}

namespace WaterRocketGroundStation.AnalysisV2
{
    /// <summary>
    /// Statistics over time series given as (time, value) pairs sorted by time: quantiles, the
    /// population standard deviation, linear interpolation and Pearson correlation, and the time shift
    /// that lines one series up best with another.
    /// </summary>
    public static class SignalStatistics
    {
        /// <summary>Linear-interpolated quantile (0..1) of values sorted ascending.</summary>
        public static double Quantile(IList<double> sorted, double q)
        {
            if (sorted.Count == 0) return double.NaN;
            double position = Math.Max(0, Math.Min(1, q)) * (sorted.Count - 1);
            int lower = (int)Math.Floor(position);
            int upper = Math.Min(sorted.Count - 1, lower + 1);
            return sorted[lower] + (sorted[upper] - sorted[lower]) * (position - lower);
        }

        /// <summary>Population standard deviation.</summary>
        public static double StandardDeviation(IList<double> values)
        {
            if (values.Count == 0) return double.NaN;
            double mean = values.Average();
            return Math.Sqrt(values.Average(x => (x - mean) * (x - mean)));
        }

        /// <summary>
        /// Value at time t of a series sorted by time, linearly interpolated; NaN outside it.
        /// </summary>
        public static double Interpolate(IList<double> times, IList<double> values, double t)
        {
            int count = times.Count;
            if (count == 0 || t < times[0] || t > times[count - 1]) return double.NaN;
            int lower = 0, upper = count - 1;
            while (upper - lower > 1)
            {
                int middle = (lower + upper) / 2;
                if (times[middle] <= t) lower = middle; else upper = middle;
            }
            double span = times[upper] - times[lower];
            if (span <= 0) return values[lower];
            return values[lower] + (values[upper] - values[lower]) * (t - times[lower]) / span;
        }

        /// <summary>Pearson correlation of paired values; NaN when either side does not vary.</summary>
        public static double Correlation(IList<double> a, IList<double> b)
        {
            int n = Math.Min(a.Count, b.Count);
            if (n < 2) return double.NaN;
            double meanA = 0, meanB = 0;
            for (int i = 0; i < n; i++) { meanA += a[i]; meanB += b[i]; }
            meanA /= n; meanB /= n;
            double covariance = 0, varianceA = 0, varianceB = 0;
            for (int i = 0; i < n; i++)
            {
                double da = a[i] - meanA, db = b[i] - meanB;
                covariance += da * db; varianceA += da * da; varianceB += db * db;
            }
            if (varianceA <= 1e-12 * n || varianceB <= 1e-12 * n) return double.NaN;
            return covariance / Math.Sqrt(varianceA * varianceB);
        }

        /// <summary>
        /// Tries shifts from −maximumShift to +maximumShift in steps of step seconds: the output
        /// moved later by the shift is read at every input time (interpolated), and the shift whose
        /// correlation with the input is largest in size wins. Returns false when no shift gives at
        /// least minimumPairs overlapping points with a defined correlation.
        /// </summary>
        public static bool BestShift(IList<double> inputTimes, IList<double> inputValues, IList<double> outputTimes, IList<double> outputValues,
            double maximumShift, double step, int minimumPairs, out double shift, out double correlation)
        {
            shift = double.NaN; correlation = double.NaN;
            if (step <= 0) return false;
            int steps = (int)Math.Round(maximumShift / step);
            var a = new List<double>(inputTimes.Count);
            var b = new List<double>(inputTimes.Count);
            for (int k = -steps; k <= steps; k++)
            {
                double candidate = k * step;
                a.Clear(); b.Clear();
                for (int i = 0; i < inputTimes.Count; i++)
                {
                    double output = Interpolate(outputTimes, outputValues, inputTimes[i] - candidate);
                    if (double.IsNaN(output)) continue;
                    a.Add(inputValues[i]); b.Add(output);
                }
                if (a.Count < minimumPairs) continue;
                double r = Correlation(a, b);
                if (double.IsNaN(r)) continue;
                if (double.IsNaN(correlation) || Math.Abs(r) > Math.Abs(correlation) + 1e-12) { correlation = r; shift = candidate; }
            }
            return !double.IsNaN(correlation);
        }
    }
}
