using System;

namespace DorlaZo.Mql4Runtime
{
    /// <summary>
    /// iMA / iRSI / iMACD / iBands / iStochastic / iATR reimplementations sitting
    /// between the EA and a bar source. A pure function of
    /// (bar series, period, shift) — does not own a bar array and keeps no state
    /// of its own; all bar data comes from the VmContext.
    /// </summary>
    internal static class Indicators
    {
        /// <summary>
        /// Simple moving average of close over <paramref name="period"/> bars starting
        /// at <paramref name="shift"/>.
        /// Returns 0 if there are not enough bars to cover the window.
        /// </summary>
        public static double Sma(VmContext ctx, int period, int shift)
        {
            int n = ctx.BarCount;
            // The window covers bars shift through shift+period-1. For example, with n = 10, shift
            // 8 and period 3, the window overruns the series and the result is 0.
            if (n == 0 || period <= 0 || shift < 0 || shift + period > n)
            {
                return 0.0;
            }

            double sum = 0.0;
            for (int k = 0; k < period; k++)
            {
                sum += ctx.GetBar(shift + k).Close;
            }
            return sum / period;
        }

        /// <summary>
        /// RSI from the simple average of gains and losses on close over
        /// <paramref name="period"/> bars starting at <paramref name="shift"/>.
        /// Returns 50 until there are enough bars.
        /// </summary>
        public static double Rsi(VmContext ctx, int period, int shift)
        {
            int n = ctx.BarCount;
            // The loop reads the bar at shift+period, so at least period+shift+1 bars are
            // required.
            if (n <= period + shift)
            {
                return 50.0; // neutral until we have enough data
            }

            double avgGain = 0.0;
            double avgLoss = 0.0;

            // Simple average of gains/losses over [shift, shift+period).
            for (int k = shift + period; k > shift; k--)
            {
                double newer = ctx.GetBar(k).Close;
                double prev = ctx.GetBar(k - 1).Close;
                // Bar k is older than bar k-1, so prev-newer is the change from the older bar to
                // the newer one. In this code "prev" is the more recent close.
                double diff = prev - newer;
                if (diff > 0) avgGain += diff; else avgLoss -= diff;
            }
            avgGain /= period;
            avgLoss /= period;
            // When there are no losses the result is 100. This includes a completely flat window,
            // where gain is also 0.
            if (avgLoss == 0) return 100.0;
            double rs = avgGain / avgLoss;
            return 100.0 - 100.0 / (1.0 + rs);
        }

        public static double Macd(VmContext ctx, int fast, int slow, int signal, int mode, int shift)
        {
            // MT4 mode: 0 = MODE_MAIN, 1 = MODE_SIGNAL (EMA of MACD line).
            // We must ensure enough bars are loaded for both EMAs to stabilize.
            int n = ctx.BarCount;
            if (n < slow + shift + signal)
            {
                return 0.0;
            }

            // The EMAs are seeded from the oldest loaded close, so about five slow periods of
            // extra history are loaded to let that seed fade. For example, slow 26, signal 9 and
            // shift 0 give min(n, 149).
            int need = Math.Min(n, slow * 5 + signal + shift + 10);
            double[] closes = new double[need];
            for (int k = 0; k < need; k++)
            {
                // The close array is reversed so that index 0 is the oldest bar and the EMA runs
                // forward in time.
                closes[need - 1 - k] = ctx.GetBar(k).Close; // low-to-high index
            }

            double[] emaFast = Ema(closes, fast);
            double[] emaSlow = Ema(closes, slow);
            double[] macd = new double[need];
            for (int k = 0; k < need; k++) macd[k] = emaFast[k] - emaSlow[k];

            double[] signalArr = Ema(macd, signal);
            int target = need - 1 - shift;
            // Target cannot be negative after the length check above. Any mode other than 0 or 1
            // returns the main line.
            if (target < 0) return 0.0;
            return mode switch
            {
                0 => macd[target],                // MODE_MAIN
                1 => signalArr[target],           // MODE_SIGNAL
                _ => macd[target],
            };
        }

        public static double Bbands(VmContext ctx, int period, double dev, int mode, int shift)
        {
            if (ctx.BarCount < period + shift)
            {
                return 0.0;
            }

            double sum = 0.0;
            for (int k = 0; k < period; k++)
            {
                sum += ctx.GetBar(shift + k).Close;
            }
            double mid = sum / period;
            double devSq = 0.0;
            for (int k = 0; k < period; k++)
            {
                double d = ctx.GetBar(shift + k).Close - mid;
                devSq += d * d;
            }
            // This is the population standard deviation: the divisor is period, not period-1.
            double sd = Math.Sqrt(devSq / period);
            return mode switch
            {
                0 => mid,              // MODE_MAIN
                1 => mid + dev * sd,   // MODE_UPPER
                2 => mid - dev * sd,   // MODE_LOWER
                _ => mid,              // MODE_MAIN is the default
            };
        }

        public static double Stoch(VmContext ctx, int period, int mode, int shift)
        {
            if (ctx.BarCount < period + shift)
            {
                return 50.0;
            }

            // %K = 100 * (close - min(low over period)) / (max(high) - min(low))
            double highest = double.MinValue;
            // The starting values make the first bar always replace both extremes. With period <=
            // 0 they stay unchanged, and since highest != lowest, percentK is computed from them.
            double lowest = double.MaxValue;
            for (int k = 0; k < period; k++)
            {
                var b = ctx.GetBar(shift + k);
                if (b.High > highest) highest = b.High;
                if (b.Low < lowest) lowest = b.Low;
            }

            double close = ctx.GetBar(shift).Close;
            // A flat range, where high equals low, returns 50 instead of dividing by zero.
            double percentK = highest == lowest ? 50.0 : 100.0 * (close - lowest) / (highest - lowest);

            // MT4 mode: 0 = MODE_MAIN (%K raw). 1 = MODE_SIGNAL (3-period SMA of %K).
            if (mode == 1)
            {
                // A true signal line needs the previous two %K values too
                double k1 = SingleK(ctx, period, shift + 1);
                // Each earlier %K falls back to 50 on its own when history runs out, so near the
                // start of the series the signal line mixes real and neutral values.
                double k2 = SingleK(ctx, period, shift + 2);
                return (percentK + k1 + k2) / 3.0;
            }
            return percentK;
        }

        private static double SingleK(VmContext ctx, int period, int shift)
        {
            if (ctx.BarCount < period + shift)
            {
                return 50.0;
            }
            double highest = double.MinValue;
            double lowest = double.MaxValue;
            for (int k = 0; k < period; k++)
            {
                var b = ctx.GetBar(shift + k);
                if (b.High > highest) highest = b.High;
                if (b.Low < lowest) lowest = b.Low;
            }
            double close = ctx.GetBar(shift).Close;
            return highest == lowest ? 50.0 : 100.0 * (close - lowest) / (highest - lowest);
        }

        public static double Atr(VmContext ctx, int period, int shift)
        {
            // True range = MAX(high-low, ABS(high-prevClose), ABS(low-prevClose))
            if (ctx.BarCount < period + shift + 1)
            {
                return 0.0;
            }

            double sum = 0.0;
            for (int k = 0; k < period; k++)
            {
                var cur = ctx.GetBar(shift + k);
                double prevClose = ctx.GetBar(shift + k + 1).Close;
                double hl = cur.High - cur.Low;
                double hpc = Math.Abs(cur.High - prevClose);
                double lpc = Math.Abs(cur.Low - prevClose);
                sum += Math.Max(hl, Math.Max(hpc, lpc));
            }
            return sum / period;
        }

        private static double[] Ema(double[] xs, int period)
        {
            int n = xs.Length;
            double[] result = new double[n];
            // A smoothing factor of 2/(period+1). For example, period 12 gives about 0.1538.
            double mult = 2.0 / (period + 1.0);
            // The first value seeds the EMA directly. An empty array would throw at this index.
            result[0] = xs[0];
            for (int k = 1; k < n; k++)
            {
                result[k] = xs[k] * mult + result[k - 1] * (1.0 - mult);
            }
            return result;
        }
    }
}
