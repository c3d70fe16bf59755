// Stand-in for Captain of Industry (Mafi), written for MyAirshipMod: numbers, units, tiles and options.
using System;

namespace Mafi
{
    /// <summary>
    /// This stub stores a float, whereas the game's Fix32 is a fixed-point number, so arithmetic
    /// here carries float rounding instead of fixed steps.
    /// </summary>
    public readonly struct Fix32
    {
        private readonly float m_value;
        private Fix32(float value) { m_value = value; }
        public static Fix32 FromInt(int value) => new Fix32(value);
        public static Fix32 FromFloat(float value) => new Fix32(value);
        public float ToFloat() => m_value;
        public override string ToString() => m_value.ToString("0.##");
    }

    public readonly struct Quantity : IEquatable<Quantity>
    {
        public static readonly Quantity Zero = new Quantity(0);
        public readonly int Value;
        public Quantity(int value) { Value = value; }
        public bool IsPositive => Value > 0;
        public bool IsZero => Value == 0;
        public Quantity Min(Quantity other) => Value <= other.Value ? this : other;
        public static Quantity operator +(Quantity a, Quantity b) => new Quantity(a.Value + b.Value);
        public static Quantity operator -(Quantity a, Quantity b) => new Quantity(a.Value - b.Value);
        public static bool operator <(Quantity a, Quantity b) => a.Value < b.Value;
        public static bool operator >(Quantity a, Quantity b) => a.Value > b.Value;
        public static bool operator ==(Quantity a, Quantity b) => a.Value == b.Value;
        public static bool operator !=(Quantity a, Quantity b) => a.Value != b.Value;
        public bool Equals(Quantity other) => Value == other.Value;
        public override bool Equals(object obj) => obj is Quantity q && Equals(q);
        public override int GetHashCode() => Value;
        public override string ToString() => Value.ToString();
    }

    public readonly record struct Percent(int Value);
    public readonly record struct Duration(int Ticks);
    public readonly record struct AngleDegrees1f(float Value);
    public readonly record struct RelTile1i(int Value);
    public readonly record struct RelTile1f(float Value);
    public readonly record struct RelTile2f(RelTile1f X, RelTile1f Y);
    public readonly record struct ThicknessTilesF(float Value);
    public readonly record struct VersionSlim(int Major, int Minor);

    public readonly record struct Tile2i(int X, int Y);

    public readonly struct Tile2f
    {
        public readonly Fix32 X, Y;
        public Tile2f(Fix32 x, Fix32 y) { X = x; Y = y; }
        public override string ToString() => $"({X}, {Y})";
    }

    /// <summary>Unit helpers: 60 ticks a second, 2 metres a tile.</summary>
    public static class UnitsExtensions
    {
        public static Duration Seconds(this int seconds) => new Duration(seconds * 60);
        public static Duration Minutes(this int minutes) => new Duration(minutes * 3600);
        public static Percent Percent(this int value) => new Percent(value);
        public static RelTile1i Tiles(this int value) => new RelTile1i(value);
        public static RelTile1f Tiles(this double value) => new RelTile1f((float)value);
        public static RelTile1f Meters(this double value) => new RelTile1f((float)value / 2f);
        public static ThicknessTilesF MetersThick(this int value) => new ThicknessTilesF(value / 2f);
        public static AngleDegrees1f Degrees(this int value) => new AngleDegrees1f(value);
        public static Fix32 ToFix32(this double value) => Fix32.FromFloat((float)value);
    }

    public static class Option
    {
        public static readonly NoneOption None = default;
        public static Option<T> Some<T>(T value) where T : class => new Option<T>(value);
        public readonly struct NoneOption { }
    }

    public readonly struct Option<T> where T : class
    {
        private readonly T m_value;
        public Option(T value) { m_value = value; }
        public bool HasValue => m_value != null;
        public bool IsNone => m_value == null;
        public T Value => m_value ?? throw new InvalidOperationException("Option has no value");
        public static implicit operator Option<T>(Option.NoneOption none) => default;
        public static implicit operator Option<T>(T value) => new Option<T>(value);
    }

    public static class Log
    {
        /// <summary>Where the game's log goes; the example prints it.</summary>
        public static event Action<string> MessageLogged;
        public static void Info(string message) => write("INFO " + message);
        public static void Warning(string message) => write("WARN " + message);
        public static void Error(string message) => write("ERROR " + message);
        private static void write(string line) => MessageLogged?.Invoke(line);
    }
}
