using System;
using System.IO;
using Microsoft.AspNetCore.Builder;
using SimHub.Plugins;
using SimHubHost;

namespace Tests
{
    /// <summary>
    /// The VroomDash plug-in started by the host stand-in on a scratch copy of its settings, with
    /// the update site played by the local server on tests/data/updates. The test's own folder
    /// stands for the SimHub folder, as tests/data/simhub is copied there.
    /// </summary>
    public sealed class VroomGame : IDisposable
    {
        public readonly string Storage = Data.Copy("simhub/PluginsData/Common");
        public readonly VroomDash.Core.VroomDash Plugin = new VroomDash.Core.VroomDash();
        public readonly Host Host;
        private readonly WebApplication _updateSite;

        public VroomGame(bool updateSite = true, bool settingsFile = true)
        {
            Environment.SetEnvironmentVariable("VROOMDASH_UPDATE_URL", "http://localhost:6400/files/");
            if (updateSite) _updateSite = Data.Serve(Data.Copy("updates"), 6400, 0);
            if (!settingsFile) File.Delete(SettingsPath);
            Host = new Host(new PluginManager(Storage), Plugin);
            Host.Init();
        }

        public string SettingsPath => Path.Combine(Storage, "VroomDash.GeneralSettings.json");

        public object this[string name] => Host.PluginManager.GetPropertyValue("VroomDash." + name);

        public void Dispose()
        {
            Host.End();
            _updateSite?.StopAsync().Wait();
        }
    }
}
