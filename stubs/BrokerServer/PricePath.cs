// Part of the stand-in for the broker's backend: a symbol's simulated prices as one-minute bars.
using DorlaZo.Desktop.Models;

namespace BrokerServer;

/// <summary>
/// A symbol's bid as a random walk, kept as one-minute bars. Live ticks extend the newest bar;
/// older history is walked backwards on demand, so bars of every timeframe and the ticks are the
/// same path.
/// </summary>
public class PricePath(double start, int seed)
{
    private const int MaxMinutes = 1 << 18; // about six months of history at most
    private record struct M1(double Open, double High, double Low, double Close, long Volume);

    private readonly Random _rng = new(seed);
    private readonly List<M1> _bars = [new(start, start, start, start, 1)];
    private long _firstMinute = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMinute;

    public double Last => _bars[^1].Close;

    private double Step(double p, double sigma) => p * Math.Exp(sigma * Gauss());
    private double Gauss() => Math.Sqrt(-2 * Math.Log(1 - _rng.NextDouble())) * Math.Cos(2 * Math.PI * _rng.NextDouble());

    /// <summary>Moves the price one tick at time `now` and returns the new bid.</summary>
    public double Tick(DateTime now)
    {
        long minute = now.Ticks / TimeSpan.TicksPerMinute;
        // Minutes without ticks stay flat at the last price.
        while (_firstMinute + _bars.Count - 1 < minute) _bars.Add(new(Last, Last, Last, Last, 0));
        double p = Step(Last, 0.00002);
        var b = _bars[^1];
        _bars[^1] = new(b.Open, Math.Max(b.High, p), Math.Min(b.Low, p), p, b.Volume + 1);
        return p;
    }

    /// <summary>The newest `count` bars of a timeframe of `tfMinutes`, oldest first.</summary>
    public Bar[] Bars(int tfMinutes, int count, int digits)
    {
        long lastBucket = (_firstMinute + _bars.Count - 1) / tfMinutes;
        long from = Math.Max((lastBucket - count + 1) * tfMinutes, _firstMinute + _bars.Count - MaxMinutes);
        if (from < _firstMinute) Extend((int)(_firstMinute - from));
        var result = new List<Bar>();
        for (long m = Math.Max(from, _firstMinute); m < _firstMinute + _bars.Count; m++)
        {
            var b = _bars[(int)(m - _firstMinute)];
            var time = new DateTime(m / tfMinutes * tfMinutes * TimeSpan.TicksPerMinute, DateTimeKind.Utc);
            if (result.Count == 0 || result[^1].Time != time)
                result.Add(new Bar { Time = time, Open = b.Open, High = b.High, Low = b.Low, Close = b.Close, Volume = b.Volume });
            else
            {
                var r = result[^1];
                r.High = Math.Max(r.High, b.High); r.Low = Math.Min(r.Low, b.Low); r.Close = b.Close; r.Volume += b.Volume;
            }
        }
        foreach (var r in result)
            (r.Open, r.High, r.Low, r.Close) = (Math.Round(r.Open, digits), Math.Round(r.High, digits), Math.Round(r.Low, digits), Math.Round(r.Close, digits));
        return result.TakeLast(count).ToArray();
    }

    /// <summary>Walks `minutes` bars backwards from the oldest open: each closes where the next opens.</summary>
    private void Extend(int minutes)
    {
        var older = new M1[minutes];
        double p = _bars[0].Open;
        for (int i = minutes - 1; i >= 0; i--)
        {
            double close = p, high = p, low = p;
            for (int s = 0; s < 4; s++) { p = Step(p, 0.00007); high = Math.Max(high, p); low = Math.Min(low, p); }
            older[i] = new(p, high, low, close, 4 + _rng.Next(60));
        }
        _bars.InsertRange(0, older);
        _firstMinute -= minutes;
    }
}
