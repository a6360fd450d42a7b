using System;
using System.Collections.Generic;
using System.Linq;

namespace DorlaZo.DesktopMac.Services
{
    /// A standard OHLC bar.
    public readonly struct Ohlc
    {
        public Ohlc(DateTime time, double o, double h, double l, double c)
        { Time = time; Open = o; High = h; Low = l; Close = c; }
        public DateTime Time { get; }
        public double Open { get; }
        public double High { get; }
        public double Low { get; }
        public double Close { get; }
    }

    /// <summary>
    /// Chart transforms. Each turns regular OHLC bars into Heikin-Ashi, Renko,
    /// or Range bars.
    /// </summary>
    public static class ChartTransforms
    {
        /// <summary>
        /// Heikin-Ashi from standard OHLC bars. Time axis is passed through;
        /// prices are smoothed: HAclose = (O+H+L+C)/4, HAopen = (prevHAopen +
        /// prevHAclose)/2 (bootstrapped from the first bar). HAhigh/HAlow add
        /// the wick range around.
        /// </summary>
        public static List<Ohlc> HeikinAshi(IReadOnlyList<Ohlc> bars)
        {
            var outp = new List<Ohlc>(bars.Count);
            double prevOpen = 0, prevClose = 0;
            for (int i = 0; i < bars.Count; i++)
            {
                Ohlc b = bars[i];
                double haClose = (b.Open + b.High + b.Low + b.Close) / 4.0;
                // The first bar has no earlier smoothed bar, so its open is the midpoint of its
                // own open and close. For O=10, H=12, L=9, C=11 the close is 42/4 = 10.5 and the
                // open is 10.5. The next open is then (10.5+10.5)/2 = 10.5.
                double haOpen = i == 0 ? (b.Open + b.Close) / 2.0
                                       : (prevOpen + prevClose) / 2.0;
                double haHigh = Math.Max(b.High, Math.Max(haOpen, haClose));
                double haLow = Math.Min(b.Low, Math.Min(haOpen, haClose));
                outp.Add(new Ohlc(b.Time, haOpen, haHigh, haLow, haClose));
                prevOpen = haOpen;
                prevClose = haClose;
            }
            return outp;
        }

        /// <summary>
        /// Renko: brick advances only when the close moves a full brick beyond
        /// the current brick. Synthetic time strictly increasing.
        /// </summary>
        public static List<Ohlc> Renko(IReadOnlyList<Ohlc> bars, double brick)
        {
            var outp = new List<Ohlc>();
            // A brick of zero would never move the base, so the loops below could not end.
            if (brick <= 0 || bars.Count == 0) return outp;
            DateTime last = DateTime.MinValue;
            void Push(DateTime t, double open, double close)
            {
                // Several bricks from one source bar, or source times that go backwards, are
                // stamped one second after the previous brick.
                DateTime tt = t > last ? t : last.AddSeconds(1);
                last = tt;
                outp.Add(new Ohlc(tt, open, Math.Max(open, close),
                                  Math.Min(open, close), close));
            }
            // Nothing is emitted until the close is a full brick from the first close. With brick
            // 1 and base 100, a close of 102.5 gives 100→101 and 101→102, leaving the base at 102.
            double curOpen = bars[0].Close;
            foreach (Ohlc b in bars)
            {
                while (b.Close - curOpen >= brick) { Push(b.Time, curOpen, curOpen + brick); curOpen += brick; }
                while (b.Close - curOpen <= -brick) { Push(b.Time, curOpen, curOpen - brick); curOpen -= brick; }
            }
            return outp;
        }

        /// <summary>
        /// Range bars: each bar covers a fixed price range; a new bar opens when
        /// the close moves the full size away from the current bar's open.
        /// </summary>
        public static List<Ohlc> RangeBars(IReadOnlyList<Ohlc> bars, double size)
        {
            var outp = new List<Ohlc>();
            if (size <= 0 || bars.Count == 0) return outp;
            DateTime last = DateTime.MinValue;
            double open = bars[0].Open, hi = bars[0].Open, lo = bars[0].Open;
            void Emit(DateTime t, double close)
            {
                DateTime tt = t > last ? t : last.AddSeconds(1);
                last = tt;
                outp.Add(new Ohlc(tt, open,
                    Math.Max(hi, Math.Max(open, close)),
                    Math.Min(lo, Math.Min(open, close)), close));
            }
            foreach (Ohlc b in bars)
            {
                hi = Math.Max(hi, b.High); lo = Math.Min(lo, b.Low);
                // Each bar closes exactly one size from its open. With size 2 and open 100, a
                // close of 104.5 gives 100→102 and 102→104.
                while (Math.Abs(b.Close - open) >= size)
                {
                    double dir = Math.Sign(b.Close - open);
                    double next = open + dir * size;
                    Emit(b.Time, next);
                    open = next; hi = next; lo = next;
                }
            }
            Ohlc cur = bars[bars.Count - 1];
            // The unfinished last range is added when the final close is off the open, or when
            // nothing was emitted. A non-empty input therefore never yields an empty list.
            if (Math.Abs(cur.Close - open) > 1e-12 || outp.Count == 0)
                Emit(cur.Time, cur.Close);
            return outp;
        }

        /// <summary>Average true range over the last bars (0 when fewer than two bars).</summary>
        public static double Atr(IReadOnlyList<Ohlc> bars, int period = 14)
        {
            if (bars.Count < 2) return 0;
            double sum = 0; int count = 0;
            // True range needs the previous close, so the loop starts at index 1. With 5 bars it
            // averages 4 ranges. A period of zero or less returns 0.
            for (int i = Math.Max(1, bars.Count - period); i < bars.Count; i++)
            {
                double a = bars[i].High - bars[i].Low;
                double b = Math.Abs(bars[i].High - bars[i - 1].Close);
                double c = Math.Abs(bars[i].Low - bars[i - 1].Close);
                sum += Math.Max(a, Math.Max(b, c));
                count++;
            }
            return count > 0 ? sum / count : 0;
        }

        /// <summary>Transform by type name. Returns an empty list for unknown type.</summary>
        public static List<Ohlc> Transform(IReadOnlyList<Ohlc> bars, string type)
        {
            // Names match exactly and case-sensitively. When ATR is 0 (fewer than two bars or flat
            // prices) the size is 0.1% of the first close, e.g. 0.0012 for 1.2.
            return type switch
            {
                "heikinashi" => HeikinAshi(bars),
                "renko" => Renko(bars, Atr(bars) > 0 ? Atr(bars) : (bars.Count > 0 ? bars[0].Close * 0.001 : 1)),
                "range" => RangeBars(bars, Atr(bars) > 0 ? Atr(bars) : (bars.Count > 0 ? bars[0].Close * 0.001 : 1)),
                _ => new List<Ohlc>()
            };
        }
    }
}
