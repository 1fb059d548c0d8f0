using System;
using UnityEngine;

namespace RepoRPG;

/// <summary>Tracked application of a game field. Additive carries outside changes into the base; Rebase takes the live value as the new base. ready gates writes until the component is initialized.</summary>
internal sealed class TrackedField
{
    public enum Mode { Additive, Rebase }
    /// <summary>For the next few seconds (a scene or level start, while the game sets its own values) an outside change is taken as the new base in every mode, so a half-initialised first sample doesn't stick.</summary>
    public static void OpenRebaseWindow(float seconds = 6f) { _rebaseUntil = Time.unscaledTime + seconds; }
    private static float _rebaseUntil = -1f;

    public TrackedField(Type type, string name, Mode mode = Mode.Additive, Func<object, bool> ready = null, Func<object, bool> paused = null, Func<object, double> original = null)
    {
        _type = type; _name = name; _mode = mode; _ready = ready; _paused = paused; _original = original;
    }

    public double Base => _base;

    /// <summary>Forget the tracked target and the last written value; the next Apply rebaselines from the live value.</summary>
    public void Reset()
    {
        _target = null;
        _lastWritten = double.NaN;
    }

    public void Apply(object target, double mult, double add = 0)
    {
        if (target == null) { return; }
        var f = Game.Field(_type, _name);
        if (f == null) { return; }
        try
        {
            if (_ready != null && !_ready(target)) { return; }
            if (_paused != null && _paused(target)) { return; }
            bool isInt = f.FieldType == typeof(int);
            double cur = isInt ? Game.Get(target, _name, 0) : Game.Get(target, _name, 0f);

            if (target != _target || double.IsNaN(_lastWritten))
            {
                _target = target; _base = cur;
            }
            else if (Math.Abs(cur - _lastWritten) > 0.0001)
            {
                double original = _original != null ? _original(target) : double.NaN;
                if (_mode == Mode.Rebase || Time.unscaledTime < _rebaseUntil) _base = cur;
                else if (!double.IsNaN(original) && original > 0 && Math.Abs(cur - original) < 0.0001) _base = cur;
                else if (Math.Abs(cur - _base) < 0.0001) _base = cur;
                else _base += cur - _lastWritten;
                if (_base <= 0) _base = cur;
            }
            if (double.IsNaN(_base) || double.IsInfinity(_base) || (_base <= 0 && cur > 0 && add == 0)) _base = cur;

            double v = _base * mult + add;
            if (double.IsNaN(v) || double.IsInfinity(v) || (v <= 0 && cur > 0 && _base > 0 && mult > 0))
            { _lastWritten = double.NaN; return; }

            if (isInt)
            {
                int iv = (int)Math.Round(v);
                if (iv != (int)cur) Game.Set(target, _name, iv);
                _lastWritten = iv;
            }
            else
            {
                float fv = (float)v;
                if (Math.Abs(fv - cur) > 0.00001f) Game.Set(target, _name, fv);
                _lastWritten = fv;
            }
        }
        catch (Exception e) { Game.WarnOnce("Apply " + _type.Name + "." + _name + " failed: " + e.Message); }
    }

    public void Restore()
    {
        if (_target == null || double.IsNaN(_lastWritten)) { Reset(); return; }
        Apply(_target, 1d, 0d);
        Reset();
    }

    private readonly Type _type;
    private readonly string _name;
    private readonly Mode _mode;
    private readonly Func<object, bool> _ready;
    private readonly Func<object, bool> _paused;
    private readonly Func<object, double> _original;

    private object _target;
    private double _base;
    private double _lastWritten = double.NaN;
}
