/*
 * Stand-in for pylon .NET's parameter access: the typed parameter interfaces, the collection that
 * finds a parameter by its name string, and the simulated device's parameters, each with its
 * limits and, where a selector applies, one value per selector entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Basler.Pylon
{
    /// <summary>
    /// This interface declares only the members the program calls. Pylon's IIntegerParameter also
    /// reads the current value and the minimum, among other members.
    /// </summary>
    public interface IIntegerParameter
    {
        long GetMaximum();
        long GetIncrement();
        void SetValue(long value);
        bool TrySetValue(long value);
    }

    public interface IFloatParameter
    {
        double GetValue();
        void SetValue(double value);
        bool TrySetValue(double value);
        double GetMinimum();
        double GetMaximum();
        /// <summary>
        /// Null when the parameter takes any value in range.
        /// </summary>
        double? GetIncrement();
        bool TrySetToMinimum();
    }

    /// <summary>
    /// This interface has only TrySetValue, with no way to read or check the value, unlike pylon's
    /// IBooleanParameter.
    /// </summary>
    public interface IBooleanParameter
    {
        bool TrySetValue(bool value);
    }

    /// <summary>
    /// This interface is read-only here, while pylon's IStringParameter can also set a value.
    /// </summary>
    public interface IStringParameter
    {
        string GetValue();
    }

    public interface IEnumParameter
    {
        string GetValue();
        void SetValue(string value);
        bool TrySetValue(string value);
    }

    public interface IParameterCollection
    {
        IIntegerParameter this[IntegerName name] { get; }
        IFloatParameter this[FloatName name] { get; }
        IBooleanParameter this[BooleanName name] { get; }
        IStringParameter this[StringName name] { get; }
        IEnumParameter this[EnumName name] { get; }
    }

    internal sealed class ParameterCollection : IParameterCollection
    {
        private readonly Dictionary<string, object> _parameters = new Dictionary<string, object>();
        private readonly Func<bool> _isOpen;

        public ParameterCollection(Func<bool> isOpen)
        {
            _isOpen = isOpen;
        }

        public IIntegerParameter this[IntegerName name] => Find<IIntegerParameter>(name);
        public IFloatParameter this[FloatName name] => Find<IFloatParameter>(name);
        public IBooleanParameter this[BooleanName name] => Find<IBooleanParameter>(name);
        public IStringParameter this[StringName name] => Find<IStringParameter>(name);
        public IEnumParameter this[EnumName name] => Find<IEnumParameter>(name);

        public T Add<T>(string name, T parameter)
        {
            _parameters.Add(name, parameter);
            return parameter;
        }

        private T Find<T>(ParameterName name) where T : class
        {
            if (!_isOpen())
            {
                throw new InvalidOperationException($"Cannot access parameter {name.Name}: the camera is not open.");
            }

            if (!_parameters.TryGetValue(name.Name, out var parameter) || !(parameter is T typed))
            {
                throw new ArgumentException($"The camera has no {typeof(T).Name.Substring(1)} named {name.Name}.");
            }

            return typed;
        }
    }

    internal sealed class IntegerParameter : IIntegerParameter
    {
        private readonly long _min, _max, _increment;
        private readonly Func<bool> _isWritable;

        public IntegerParameter(long min, long max, long increment, long value, Func<bool> isWritable = null)
        {
            _min = min;
            _max = max;
            _increment = increment;
            _isWritable = isWritable ?? (() => true);
            Value = value;
        }

        public long Value { get; private set; }

        public long GetMaximum() => _max;

        public long GetIncrement() => _increment;

        public void SetValue(long value)
        {
            if (!TrySetValue(value))
            {
                throw new ArgumentOutOfRangeException(nameof(value),
                    $"{value} is not writable here: range {_min}..{_max}, increment {_increment}.");
            }
        }

        public bool TrySetValue(long value)
        {
            if (!_isWritable() || value < _min || value > _max || (value - _min) % _increment != 0)
            {
                return false;
            }

            Value = value;
            return true;
        }
    }

    internal sealed class FloatParameter : IFloatParameter
    {
        private readonly double _min, _max;
        private readonly double? _increment;
        private readonly EnumParameter _selector;
        private readonly Dictionary<string, double> _values = new Dictionary<string, double>();

        /// <summary>
        /// With a selector, each selector entry keeps its own value, all starting at value.
        /// </summary>
        public FloatParameter(double min, double max, double? increment, double value, EnumParameter selector = null)
        {
            _min = min;
            _max = max;
            _increment = increment;
            _selector = selector;
            foreach (var entry in selector?.Entries ?? new[] { "" })
            {
                _values[entry] = value;
            }
        }

        public double ValueFor(string selectorEntry) => _values[selectorEntry];

        public double GetValue() => _values[_selector?.GetValue() ?? ""];

        public void SetValue(double value)
        {
            if (!TrySetValue(value))
            {
                throw new ArgumentOutOfRangeException(nameof(value), $"{value} is outside {_min}..{_max}.");
            }
        }

        public bool TrySetValue(double value)
        {
            if (double.IsNaN(value) || value < _min || value > _max)
            {
                return false;
            }

            if (_increment.HasValue)
            {
                // Values between steps snap to the nearest step counted from the minimum.
                value = Math.Min(_max, _min + Math.Round((value - _min) / _increment.Value) * _increment.Value);
            }

            _values[_selector?.GetValue() ?? ""] = value;
            return true;
        }

        public double GetMinimum() => _min;

        public double GetMaximum() => _max;

        public double? GetIncrement() => _increment;

        public bool TrySetToMinimum() => TrySetValue(_min);
    }

    internal sealed class BooleanParameter : IBooleanParameter
    {
        public BooleanParameter(bool value)
        {
            Value = value;
        }

        public bool Value { get; private set; }

        /// <summary>
        /// This stub always returns true and never checks writability. Pylon's TrySetValue returns
        /// false when the parameter cannot be written.
        /// </summary>
        public bool TrySetValue(bool value)
        {
            Value = value;
            return true;
        }
    }

    internal sealed class StringParameter : IStringParameter
    {
        private readonly string _value;

        public StringParameter(string value)
        {
            _value = value;
        }

        public string GetValue() => _value;
    }

    internal sealed class EnumParameter : IEnumParameter
    {
        private readonly Func<bool> _isWritable;
        private string _value;

        public EnumParameter(string value, string[] entries, Func<bool> isWritable = null)
        {
            Entries = entries;
            _isWritable = isWritable ?? (() => true);
            _value = value;
        }

        public string[] Entries { get; }

        public string GetValue() => _value;

        public void SetValue(string value)
        {
            if (!TrySetValue(value))
            {
                throw new ArgumentException($"'{value}' is not settable; entries: {string.Join(", ", Entries)}.");
            }
        }

        public bool TrySetValue(string value)
        {
            if (!_isWritable() || !Entries.Contains(value))
            {
                return false;
            }

            _value = value;
            return true;
        }
    }
}
