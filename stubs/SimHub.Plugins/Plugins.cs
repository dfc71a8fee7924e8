// Stand-in for SimHub's plug-in SDK: the interfaces and attributes a plug-in class carries.
using System;
using GameReaderCommon;

namespace SimHub.Plugins
{
    public interface IPlugin
    {
        PluginManager PluginManager { get; set; }

        void Init(PluginManager pluginManager);

        void End(PluginManager pluginManager);
    }

    public interface IDataPlugin : IPlugin
    {
        void DataUpdate(PluginManager pluginManager, ref GameData data);
    }

    /// <summary>
    /// SimHub asks a plug-in with this marker for its settings screen. It declares no members here:
    /// their signatures name WPF types, which .NET cannot load on these machines, and only SimHub
    /// calls them.
    /// </summary>
    public interface IWPFSettings : IPlugin
    {
    }

    /// <summary>
    /// Same as IWPFSettings, for plug-ins that also give a menu title and icon.
    /// </summary>
    public interface IWPFSettingsV2 : IWPFSettings
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginDescriptionAttribute : Attribute
    {
        public PluginDescriptionAttribute(string description) { Description = description; }

        public string Description { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAuthorAttribute : Attribute
    {
        public PluginAuthorAttribute(string author) { Author = author; }

        public string Author { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginNameAttribute : Attribute
    {
        public PluginNameAttribute(string name) { Name = name; }

        public string Name { get; }
    }
}
