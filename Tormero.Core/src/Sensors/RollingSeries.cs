/*
 * A fixed-size ring buffer of doubles. Add overwrites the oldest sample once the buffer is full.
 * Min, Max, Avg and ToArray walk the held samples from oldest to newest. Resize copies the newest
 * samples into a new array. Capacity is never below 8.
 */
using System;

namespace Tormero.Core.Sensors;

/// <summary>
/// Fixed-capacity ring buffer of samples — feeds the history graphs
/// and the min/max/avg display.
/// No allocations on the add path: this runs once per sample, forever.
/// </summary>
public sealed class RollingSeries
{
    private double[] _buf;
    /// <summary>
    /// _start indexes the oldest sample and _count is how many are held, so slot (_start + k) %
    /// length holds the k-th oldest.
    /// </summary>
    private int _start, _count;

    public RollingSeries(int capacity = 300) => _buf = new double[Math.Max(8, capacity)];

    public void Resize(int capacity)
    {
        capacity = Math.Max(8, capacity);
        if (capacity == _buf.Length) return;
        // This keeps the newest samples: with 8 held from _start 3, resizing to 5 reads slots 6,
        // 7, 0, 1, 2.
        int keep = Math.Min(_count, capacity);
        var fresh = new double[capacity];
        for (int i = 0; i < keep; i++)
            fresh[i] = _buf[(_start + _count - keep + i) % _buf.Length];
        _buf = fresh;
        _start = 0;
        _count = keep;
    }

    public int Capacity => _buf.Length;
    public int Count => _count;
    public double Last { get; private set; }

    public void Add(double value)
    {
        // Last survives Resize and is 0 until the first Add.
        Last = value;
        int i = (_start + _count) % _buf.Length;
        _buf[i] = value;
        // Once the buffer is full, moving _start drops the sample just overwritten; after 10 adds
        // at capacity 8, _start is 2.
        if (_count < _buf.Length) _count++;
        else _start = (_start + 1) % _buf.Length;
    }

    public double Min()
    {
        // An empty series reports 0 rather than the MaxValue seed.
        if (_count == 0) return 0;
        double m = double.MaxValue;
        for (int i = 0; i < _count; i++) m = Math.Min(m, _buf[(_start + i) % _buf.Length]);
        return m;
    }

    public double Max()
    {
        if (_count == 0) return 0;
        double m = double.MinValue;
        for (int i = 0; i < _count; i++) m = Math.Max(m, _buf[(_start + i) % _buf.Length]);
        return m;
    }

    public double Avg()
    {
        if (_count == 0) return 0;
        double s = 0;
        for (int i = 0; i < _count; i++) s += _buf[(_start + i) % _buf.Length];
        return s / _count;
    }

    /// <summary>Oldest → newest (for drawing).</summary>
    public double[] ToArray()
    {
        var result = new double[_count];
        for (int i = 0; i < _count; i++) result[i] = _buf[(_start + i) % _buf.Length];
        return result;
    }
}
