// Stand-in for SimHub's PluginManager: the property table, actions, events and common storage that
// plug-ins use, plus the few members the host stand-in (stubs/SimHubHost) reads and triggers.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SimHub.Plugins
{
    public class PluginManager
    {
        // A property is read back as "<plug-in class name>.<name>"; its value is computed on read so
        // that attached delegates always report the current state.
        private readonly ConcurrentDictionary<string, Func<object>> _properties = new ConcurrentDictionary<string, Func<object>>();
        internal readonly ConcurrentDictionary<string, Action<PluginManager, string>> Actions = new ConcurrentDictionary<string, Action<PluginManager, string>>();
        internal readonly ConcurrentDictionary<string, int> Events = new ConcurrentDictionary<string, int>();

        public PluginManager(string commonStoragePath = null)
        {
            CommonStoragePath = commonStoragePath ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PluginsData", "Common");
        }

        public string CommonStoragePath { get; }

        public void AddProperty(string propertyName, Type pluginType, object defaultValue) => SetPropertyValue(propertyName, pluginType, defaultValue);

        public void SetPropertyValue(string propertyName, Type pluginType, object value) => SetProperty(pluginType, propertyName, () => value);

        internal void SetProperty(Type pluginType, string propertyName, Func<object> valueProvider) => _properties[pluginType.Name + "." + propertyName] = valueProvider;

        /// <summary>
        /// Full name, for example "LMU_TordeRaPlugin.Energy.VE.Current"; null when no plug-in
        /// publishes it.
        /// </summary>
        public object GetPropertyValue(string propertyName) => _properties.TryGetValue(propertyName, out var provider) ? provider() : null;

        public string GetCommonStoragePath(string fileName)
        {
            Directory.CreateDirectory(CommonStoragePath);
            return Path.Combine(CommonStoragePath, fileName);
        }

        /// <summary>
        /// Every published property's full name, sorted (read by the host).
        /// </summary>
        public IEnumerable<string> PropertyNames => _properties.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();

        /// <summary>
        /// Runs an action registered by a plug-in, by its full name "<plug-in class name>.<action>",
        /// as a mapped button would (called by the host).
        /// </summary>
        public bool TriggerAction(string actionName)
        {
            if (!Actions.TryGetValue(actionName, out var action)) return false;
            action(this, actionName);
            return true;
        }

        /// <summary>
        /// Each event a plug-in declared, by full name, with how often it fired (read by the host).
        /// </summary>
        public IReadOnlyDictionary<string, int> FiredEvents => new Dictionary<string, int>(Events);
    }
}
