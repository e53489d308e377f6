using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using WaterRocketGroundStation.AnalysisV2;

namespace WaterRocketGroundStation
{
    /// <summary>
    /// The analysis page's observation texts, taken only from what the board actually sent: the
    /// distribution of each recorded quantity, and what the PWM feedback shows about the actuators
    /// (range, time at the PWM limits, and which attitude axis follows each output).
    /// </summary>
    public static class StationRecordedObservations
    {
        /// <summary>One recorded value at time T (s).</summary>
        public class Point
        {
            public Point(double t, double value) { T = t; Value = value; }
            public double T { get; private set; }
            public double Value { get; private set; }
        }

        /// <summary>
        /// The attitude axis (0 roll, 1 pitch, 2 yaw) that best follows an input, the time shift
        /// Lag (s) that lines the axis up with the input, and the correlation R at that shift.
        /// </summary>
        public class Association
        {
            public int Axis;
            public double Lag;
            public double R;
        }

        private static readonly string[] AxisNames = { "ROLL", "PITCH", "YAW" };
        private static readonly string[] PwmNames = { "PE9", "PE11", "PD12", "PD13" };
        private const int PwmMask = 1 << 20;
        private const double MaximumLag = 1.0;
        private const int MaximumAssociationPoints = 2000;

        /// <summary>
        /// The finite values of the samples whose UpdatedMask carries any bit of mask, in time
        /// order. Samples that did not carry the quantity are left out rather than read as 0.
        /// </summary>
        public static List<Point> Points(List<Sample> data, Func<Sample, double> value, int mask)
        {
            var points = new List<Point>();
            foreach (Sample sample in data)
            {
                if ((sample.UpdatedMask & mask) == 0) continue;
                double v = value(sample);
                if (double.IsNaN(v) || double.IsInfinity(v)) continue;
                points.Add(new Point(sample.T, v));
            }
            return points;
        }

        /// <summary>
        /// Tries every output axis against the input over shifts of ±1 s and returns the axis with
        /// the strongest correlation, or null when no axis has enough overlapping, varying data.
        /// </summary>
        public static Association Associate(List<Point> input, List<Point>[] output)
        {
            if (input == null || input.Count < 10 || output == null) return null;
            double step = Math.Max(MaximumLag / 200, MedianSpacing(input));
            int stride = Math.Max(1, input.Count / MaximumAssociationPoints);
            var sampled = input.Where((p, i) => i % stride == 0).ToList();
            double[] inputTimes = sampled.Select(p => p.T).ToArray(), inputValues = sampled.Select(p => p.Value).ToArray();
            Association best = null;
            for (int axis = 0; axis < output.Length; axis++)
            {
                List<Point> series = output[axis];
                if (series == null || series.Count < 10) continue;
                double lag, r;
                if (!SignalStatistics.BestShift(inputTimes, inputValues, series.Select(p => p.T).ToArray(), series.Select(p => p.Value).ToArray(),
                    MaximumLag, step, Math.Min(10, sampled.Count), out lag, out r)) continue;
                if (best == null || Math.Abs(r) > Math.Abs(best.R)) best = new Association { Axis = axis, Lag = lag, R = r };
            }
            return best;
        }

        /// <summary>
        /// Median, quartiles, range and standard deviation of the attitude angles, rates,
        /// accelerations and the named (enabled) user channels. names holds one entry per user
        /// channel, null for a channel that is switched off. A sample with UpdatedMask 0 (older
        /// files) counts as carrying every quantity.
        /// </summary>
        public static string Distribution(List<Sample> data, string[] names)
        {
            var text = new StringBuilder("数据分布（只统计实际回传的有限值）\r\n");
            var channels = new List<Tuple<string, Func<Sample, double>, int>>();
            string[] angle = { "横滚角", "俯仰角", "偏航角" }, rate = { "横滚角速度", "俯仰角速度", "偏航角速度" }, accel = { "加速度 X", "加速度 Y", "加速度 Z" };
            for (int i = 0; i < 3; i++) { int axis = i; channels.Add(Tuple.Create(angle[i], (Func<Sample, double>)(s => s.Angle[axis]), 1 << 0)); }
            for (int i = 0; i < 3; i++) { int axis = i; channels.Add(Tuple.Create(rate[i], (Func<Sample, double>)(s => s.Rate[axis]), 1 << 1)); }
            for (int i = 0; i < 3; i++) { int axis = i; channels.Add(Tuple.Create(accel[i], (Func<Sample, double>)(s => s.Acceleration[axis]), 1 << 2)); }
            if (names != null)
                for (int i = 0; i < Math.Min(12, names.Length); i++)
                {
                    if (names[i] == null) continue;
                    int user = i;
                    channels.Add(Tuple.Create(names[i], (Func<Sample, double>)(s => s.UserData[user]), 1 << (8 + i)));
                }
            foreach (var channel in channels)
            {
                List<double> values = data.Where(s => s.UpdatedMask == 0 || (s.UpdatedMask & channel.Item3) != 0).Select(channel.Item2)
                    .Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).OrderBy(v => v).ToList();
                if (values.Count == 0) { text.Append(channel.Item1).Append("：无回传数据\r\n"); continue; }
                text.Append(channel.Item1).Append("：中位数 ").Append(F(SignalStatistics.Quantile(values, .5)))
                    .Append("，四分位 ").Append(F(SignalStatistics.Quantile(values, .25))).Append("～").Append(F(SignalStatistics.Quantile(values, .75)))
                    .Append("，范围 ").Append(F(values[0])).Append("～").Append(F(values[values.Count - 1]))
                    .Append("，标准差 ").Append(F(SignalStatistics.StandardDeviation(values)))
                    .Append("（").Append(values.Count).Append(" 个样本）\r\n");
            }
            return text.ToString();
        }

        /// <summary>
        /// Per PWM output with real feedback: range, mean, and time at or beyond the alarm limits
        /// low / high (µs); then the attitude axis the output is most associated with. Without
        /// enough PWM frames it says so instead of treating missing values as measurements.
        /// </summary>
        public static string Actuators(List<Sample> data, double low, double high)
        {
            var text = new StringBuilder();
            List<Point>[] attitude = Enumerable.Range(0, 3).Select(axis => Points(data, s => s.Angle[axis], 1 << 0)).ToArray();
            bool any = false;
            for (int channel = 0; channel < 4; channel++)
            {
                int c = channel;
                List<Point> pwm = Points(data, s => s.Pwm[c], PwmMask);
                if (pwm.Count < 2) continue;
                any = true;
                double duration = Math.Max(0, pwm[pwm.Count - 1].T - pwm[0].T), saturated = 0;
                // Each frame at a limit counts the time since the previous frame.
                for (int i = 1; i < pwm.Count; i++)
                    if (pwm[i].Value <= low || pwm[i].Value >= high) saturated += Math.Max(0, pwm[i].T - pwm[i - 1].T);
                text.Append(PwmNames[channel]).Append("：").Append(F(pwm.Min(p => p.Value))).Append("～").Append(F(pwm.Max(p => p.Value)))
                    .Append(" μs，平均 ").Append(F(pwm.Average(p => p.Value))).Append(" μs，到达限幅（≤").Append(F(low)).Append(" 或 ≥").Append(F(high))
                    .Append(" μs）").Append(F(saturated)).Append(" s");
                if (duration > 0) text.Append("（").Append((saturated / duration * 100).ToString("0.#", CultureInfo.InvariantCulture)).Append("%）");
                text.Append("\r\n");
                Association association = Associate(pwm, attitude);
                if (association == null) text.Append("  候选关联：姿态数据不足或不变化，无法判断\r\n");
                else text.Append("  候选关联：").Append(AxisNames[association.Axis]).Append(" 姿态角，时间偏移 ").Append(association.Lag.ToString("0.000", CultureInfo.InvariantCulture))
                    .Append(" s，相关系数 ").Append(association.R.ToString("0.000", CultureInfo.InvariantCulture)).Append("（相关不代表因果，仅供排查）\r\n");
            }
            if (!any) return "未找到足够执行器回传：PWM 更新帧少于 2 个，无法评估执行器输出与限幅。";
            return "执行器回传（PWM）\r\n" + text;
        }

        private static double MedianSpacing(List<Point> points)
        {
            var gaps = new List<double>();
            for (int i = 1; i < points.Count; i++) { double gap = points[i].T - points[i - 1].T; if (gap > 0) gaps.Add(gap); }
            if (gaps.Count == 0) return 0;
            gaps.Sort();
            return gaps[gaps.Count / 2];
        }

        private static string F(double value) { return value.ToString("0.###", CultureInfo.InvariantCulture); }
    }
}
