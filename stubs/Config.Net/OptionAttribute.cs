/*
 * Stand-in for Config.Net's OptionAttribute: marks a settings interface property with the value it
 * returns while no store holds one, and optionally the key it is stored under.
 */
using System;

namespace Config.Net
{
    [AttributeUsage(AttributeTargets.Property)]
    public class OptionAttribute : Attribute
    {
        public object DefaultValue { get; set; }

        /// <summary>Key in the stores; the property name when null.</summary>
        public string Alias { get; set; }
    }
}
