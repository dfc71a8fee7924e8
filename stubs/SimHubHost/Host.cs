// Stand-in for SimHub's host: what SimHub does with the plug-ins and no more. It creates one
// PluginManager and the plug-ins, sets PluginManager and calls Init, replays telemetry frames through
// DataUpdate (the previous frame's NewData as OldData), calls End, and prints every property and
// event. Its folder stands for the SimHub folder.
// Usage: SimHubHost <frames.json> [seconds to keep the last frame going]
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using GameReaderCommon;
using log4net;
using log4net.Config;
using Newtonsoft.Json;
using SimHub.Plugins;
using TordeRa.lmuDataPlugin;

namespace SimHubHost
{
    /// <summary>
    /// One telemetry frame: the game state SimHub hands to DataUpdate, the properties SimHub itself
    /// publishes before it, actions to trigger, and how many seconds to keep it going.
    /// </summary>
    public class Frame : GameData
    {
        public Dictionary<string, object> Properties { get; set; } = new Dictionary<string, object>();
        public List<string> Actions { get; set; } = new List<string>();
        public double Hold { get; set; }
    }

    /// <summary>
    /// SimHub's own plug-in: the game's raw telemetry stands under its name.
    /// </summary>
    public class DataCorePlugin
    {
    }

    public class Host
    {
        // SimHub calls DataUpdate about 60 times a second.
        private static readonly TimeSpan FramePeriod = TimeSpan.FromMilliseconds(16);
        private StatusDataBase _previous;

        public Host(PluginManager pluginManager, params IDataPlugin[] plugins)
        {
            PluginManager = pluginManager;
            Plugins = plugins;
        }

        public PluginManager PluginManager { get; }
        public IDataPlugin[] Plugins { get; }

        public void Init()
        {
            foreach (var plugin in Plugins)
            {
                plugin.PluginManager = PluginManager;
                plugin.Init(PluginManager);
            }
        }

        public void Play(Frame frame, double seconds = 0)
        {
            foreach (var property in frame.Properties)
            {
                const string prefix = nameof(DataCorePlugin) + ".";
                if (!property.Key.StartsWith(prefix)) throw new ArgumentException("Only DataCorePlugin properties can be published: " + property.Key);
                PluginManager.SetPropertyValue(property.Key.Substring(prefix.Length), typeof(DataCorePlugin), property.Value);
            }
            foreach (var action in frame.Actions)
            {
                if (!PluginManager.TriggerAction(action)) throw new ArgumentException("No such action: " + action);
            }

            var until = DateTime.UtcNow + TimeSpan.FromSeconds(seconds);
            do
            {
                frame.OldData = _previous;
                GameData data = frame;
                foreach (var plugin in Plugins) plugin.DataUpdate(PluginManager, ref data);
                _previous = frame.NewData;
                if (seconds > 0) Thread.Sleep(FramePeriod);
            } while (DateTime.UtcNow < until);
        }

        public void End()
        {
            foreach (var plugin in Plugins) plugin.End(PluginManager);
        }

        public void Print(TextWriter output)
        {
            foreach (var name in PluginManager.PropertyNames.Where(n => !n.StartsWith(nameof(DataCorePlugin) + ".")))
                output.WriteLine($"{name} = {Format(PluginManager.GetPropertyValue(name))}");
            foreach (var fired in PluginManager.FiredEvents)
                output.WriteLine($"event {fired.Key} fired {fired.Value} time(s)");
        }

        private static string Format(object value) => value is IEnumerable items && !(value is string)
            ? string.Join(", ", items.Cast<object>().Select(Format))
            : Convert.ToString(value, CultureInfo.InvariantCulture);

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: SimHubHost <frames.json> [seconds to keep the last frame going]");
                return 2;
            }
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(SimHub.Logging.Current).Assembly));
            var frames = JsonConvert.DeserializeObject<List<Frame>>(File.ReadAllText(args[0]));
            double lastSeconds = args.Length > 1 ? double.Parse(args[1], CultureInfo.InvariantCulture) : 0;

            var host = new Host(new PluginManager(), new LMU_TordeRaPlugin(), new VroomDash.Core.VroomDash());
            host.Init();
            for (int i = 0; i < frames.Count; i++)
                host.Play(frames[i], frames[i].Hold + (i == frames.Count - 1 ? lastSeconds : 0));
            host.End();
            host.Print(Console.Out);
            return 0;
        }
    }
}
