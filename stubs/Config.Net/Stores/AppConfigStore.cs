/*
 * Stand-in for Config.Net's app.config store: reads the appSettings of the running program's
 * configuration file. It is read-only.
 */
using System;
using System.ComponentModel;
using System.Configuration;

namespace Config.Net.Stores
{
    public class AppConfigStore : IConfigStore
    {
        public bool CanWrite => false;

        public bool TryRead(string key, Type type, out object value)
        {
            var text = ConfigurationManager.AppSettings[key];
            value = text == null ? null : TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
            return text != null;
        }

        public void Write(string key, object value)
        {
            throw new NotSupportedException("appSettings are read-only.");
        }
    }
}
