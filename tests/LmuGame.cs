using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.IO;
using GameReaderCommon;
using Microsoft.AspNetCore.Builder;
using SimHub.Plugins;
using SimHubHost;
using TordeRa.lmuDataPlugin;

namespace Tests
{
    /// <summary>
    /// The LMU plug-in started by the host stand-in, with the game's service played by the local
    /// server on a scratch copy of tests/data/lmu and the track and car files of tests/data/appdata.
    /// </summary>
    public sealed class LmuGame : IDisposable
    {
        public const string Settings = "{ \"DataUpdateThreadTimeout\": 100 }";

        public readonly string Api = Data.Copy("lmu");
        public readonly string AppData = Data.Copy("appdata");
        public readonly string Storage = Data.Copy("simhub/PluginsData/Common");
        public readonly LMU_TordeRaPlugin Plugin = new LMU_TordeRaPlugin();
        public readonly Host Host;
        private readonly WebApplication _server;

        private static readonly Dictionary<PropertyInfo, object> FirstValues = typeof(LMURepairAndRefuelData)
            .GetProperties(BindingFlags.Public | BindingFlags.Static).ToDictionary(p => p, p => p.GetValue(null));

        public LmuGame(string settings = Settings)
        {
            // The plug-in's data store is static: start each game from its first values.
            foreach (var value in FirstValues) value.Key.SetValue(null, value.Value);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
            File.WriteAllText(Path.Combine(Storage, "TordeRa.lmuDataPlugin.json"), settings);
            _server = Data.Serve(Api, 6397, 6398);
            Host = new Host(new PluginManager(Storage), Plugin);
            Host.Init();
        }

        public object this[string name] => Host.PluginManager.GetPropertyValue("LMU_TordeRaPlugin." + name);

        public double Num(string name) => Convert.ToDouble(this[name], CultureInfo.InvariantCulture);

        public string Text(string name) => Convert.ToString(this[name], CultureInfo.InvariantCulture);

        public void Serve(string path, string json) => File.WriteAllText(Path.Combine(Api, path), json);

        public void Dispose()
        {
            Host.End();
            _server.StopAsync().Wait();
        }

        /// <summary>
        /// A racing frame of a Porsche 963 hypercar at Le Mans, 50 minutes before the end of a
        /// one-hour race, one lap of 100 s done.
        /// </summary>
        public static Frame Frame(int lap = 2, string carClass = "Hypercar", double minutesLeft = 50, double lastLap = 100)
        {
            return new Frame
            {
                GameName = "LMU",
                GameRunning = true,
                SessionId = new Guid("6e3f1f0a-0000-4000-8000-000000000001"),
                NewData = new StatusDataBase
                {
                    CarId = "Porsche 963", CarModel = "Porsche 963", CarClass = carClass, TrackId = "Le Mans", SessionTypeName = "RACE",
                    Gear = "3", CurrentLap = lap, CompletedLaps = lap - 1, IsLapValid = true, TrackPositionPercent = 0.3,
                    BrakeBias = 56.4, ABSLevel = 2, TCLevel = 3, MaxFuel = 90, Fuel = 50, SpeedKmh = 250,
                    LastLapTime = TimeSpan.FromSeconds(lastLap), BestLapTime = TimeSpan.FromSeconds(99),
                    SessionTimeLeft = TimeSpan.FromMinutes(minutesLeft)
                }
            };
        }
    }
}
