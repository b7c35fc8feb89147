/*
 * Stand-in for Config.Net's OptionAttribute: marks a settings interface property with the value it
 * returns while no store holds one.
 */
using System;

namespace Config.Net
{
    [AttributeUsage(AttributeTargets.Property)]
    public class OptionAttribute : Attribute
    {
        public object DefaultValue { get; set; }
    }
}
