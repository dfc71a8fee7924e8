using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using GameReaderCommon;
using Microsoft.AspNetCore.Builder;
using SimHub.Plugins;
using SimHubHost;
using Xunit;

// The plug-ins keep process-wide static state, and the game's service has fixed ports.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public static class Data
    {
        public static readonly string Root = FindRoot();

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "tests", "data"))) dir = dir.Parent;
            return Path.Combine(dir.FullName, "tests", "data");
        }

        /// <summary>
        /// A scratch copy of a folder of tests/data, so a test can change what is served.
        /// </summary>
        public static string Copy(string name)
        {
            string target = Path.Combine(Path.GetTempPath(), "tordera-tests", name + "-" + Guid.NewGuid().ToString("N"));
            foreach (var file in Directory.GetFiles(Path.Combine(Root, name), "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(target, Path.GetRelativePath(Path.Combine(Root, name), file));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(file, to);
            }
            return target;
        }

        public static WebApplication Serve(string folder, int port, int webSocketPort)
        {
            var server = LocalServer.Server.Create(folder, port, webSocketPort);
            server.StartAsync().Wait();
            return server;
        }

        public static T Call<T>(object target, string method, params object[] args) =>
            (T)target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);

        public static T Field<T>(object target, string field) =>
            (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
    }

    /// <summary>
    /// Plays a frame through the host stand-in until a condition holds, as SimHub keeps calling
    /// DataUpdate while the plug-in's workers answer.
    /// </summary>
    public static class HostExtensions
    {
        public static void PlayUntil(this Host host, Frame frame, Func<bool> done, double timeoutSeconds = 20)
        {
            var until = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < until, "timed out");
                host.Play(frame, 0.1);
            }
            // Values computed together may be published a poll apart: let one more poll through.
            host.Play(frame, 0.5);
        }
    }
}
