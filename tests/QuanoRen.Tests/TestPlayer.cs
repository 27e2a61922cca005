using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuanoRen.Tests
{
    // Starts the app as the Player does, on a fresh scene and an empty data folder, with the server stand-in
    // answering on a port of its own.
    public static class TestPlayer
    {
        static TestPlayer()
        {
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Environment.SetEnvironmentVariable("QUANOREN_API_URL", QuanoRen.Server.Host.Start(port));
            Environment.SetEnvironmentVariable("QUANOREN_SEGMENT_URL", Environment.GetEnvironmentVariable("QUANOREN_API_URL"));
        }

        public static void Start()
        {
            Fresh();
            Runner.Start(Assembly.Load("QuanoRen"));
        }

        // A fresh scene and data folder without the app's start, for a component on its own.
        public static void Fresh()
        {
            // A new player process holds no signed-in session from an earlier test.
            if (Security.IsLoggedIn()) Security.LogOutClearToken(false, false, null);
            Runner.Reset();
            string data = Path.Combine(Path.GetTempPath(), "quanoren-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("QUANOREN_DATA", data);
        }

        public static string Run(params string[] lines)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                foreach (string line in lines) Runner.Execute(line, output);
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }
    }
}
