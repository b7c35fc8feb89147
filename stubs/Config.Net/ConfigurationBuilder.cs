/*
 * Stand-in for Config.Net's ConfigurationBuilder: collects stores in the order they are added and
 * builds an implementation of a settings interface over them.
 */
using System.Collections.Generic;
using Config.Net.Stores;

namespace Config.Net
{
    public class ConfigurationBuilder<T> where T : class
    {
        private readonly List<IConfigStore> _stores = new List<IConfigStore>();

        /// <summary>Values written go to this file (created with its folder on the first write).</summary>
        public ConfigurationBuilder<T> UseJsonFile(string path)
        {
            _stores.Add(new JsonFileConfigStore(path));
            return this;
        }

        /// <summary>Read-only values from the appSettings of the program's .config file.</summary>
        public ConfigurationBuilder<T> UseAppConfig()
        {
            _stores.Add(new AppConfigStore());
            return this;
        }

        public T Build()
        {
            return ProxyFactory.Create<T>(_stores.ToArray());
        }
    }
}
