// Stand-in for SimHub's plug-in extension methods: delegates, actions, events, input mappings and
// common settings (JSON files in the PluginManager's common storage folder).
using System;
using System.IO;
using Newtonsoft.Json;

namespace SimHub.Plugins
{
    public static class PluginExtensions
    {
        public static void AttachDelegate<T>(this IPlugin plugin, string name, Func<T> valueProvider)
        {
            plugin.PluginManager.SetProperty(plugin.GetType(), name, () => valueProvider());
        }

        public static void AddAction(this IPlugin plugin, string actionName, Action<PluginManager, string> actionExecute)
        {
            plugin.PluginManager.Actions[plugin.GetType().Name + "." + actionName] = actionExecute;
        }

        public static void AddEvent(this IPlugin plugin, string eventName)
        {
            plugin.PluginManager.Events.TryAdd(plugin.GetType().Name + "." + eventName, 0);
        }

        public static void TriggerEvent(this IPlugin plugin, string eventName)
        {
            plugin.PluginManager.Events.AddOrUpdate(plugin.GetType().Name + "." + eventName, 1, (name, count) => count + 1);
        }

        /// <summary>
        /// Declares an input the user can map to a button; no controller is attached here, so the
        /// callbacks are never called.
        /// </summary>
        public static void AddInputMapping(this IPlugin plugin, string inputName, Action<string> inputPressed, Action<string> inputReleased)
        {
        }

        public static T ReadCommonSettings<T>(this IPlugin plugin, string settingsName, Func<T> valueFactory)
        {
            string path = SettingsPath(plugin, settingsName);
            if (!File.Exists(path)) return valueFactory();
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
        }

        public static void SaveCommonSettings<T>(this IPlugin plugin, string settingsName, T settings)
        {
            File.WriteAllText(SettingsPath(plugin, settingsName), JsonConvert.SerializeObject(settings, Formatting.Indented));
        }

        private static string SettingsPath(IPlugin plugin, string settingsName) =>
            plugin.PluginManager.GetCommonStoragePath(plugin.GetType().Name + "." + settingsName + ".json");
    }
}
