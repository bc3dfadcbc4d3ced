using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace SCM.WMS7.Tests
{
    /// <summary>
    /// Starts the host as the README's start command runs it: the built program (host/bin/.../SCM.WMS7.Host.dll)
    /// in a process of its own, on a free port of 127.0.0.1, over the database of the tests (the environment's
    /// ConnectionStrings__scmwms, else the settings'). The process holds nothing the tests put in memory. Client
    /// is signed in as the settings' user admin in warehouse T1.W1; Log holds what the program wrote.
    /// </summary>
    public class ProgramHostFixture : IAsyncLifetime
    {
        /// <summary>Settings given on the command line, as a user starting the program would give them.</summary>
        public static readonly string[] Settings =
        {
            // A timer that fires every two seconds, for the jobs that run on their rule's timer (P3, A1, A2).
            "--Suite:TriggerSettings:1:TRIGGER_NAME=EVERY2S", "--Suite:TriggerSettings:1:TRIGGER_TYPE=TIMER",
            "--Suite:TriggerSettings:1:CRON_EXPRESSION=0/2 * * * * ?",
            "--Suite:TriggerSettings:1:START_TIME=2026-01-01T00:00:00", "--Suite:TriggerSettings:1:END_TIME=2099-12-31T00:00:00"
        };

        private Process process;
        private readonly StringBuilder log = new StringBuilder();

        public HttpClient Client { get; private set; }

        public string Log
        {
            get { lock (log) return log.ToString(); }
        }

        public async Task InitializeAsync()
        {
            var program = FindProgram();
            var port = FreePort();
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = Path.GetDirectoryName(program),
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            foreach (var argument in new[] { program, $"--Host:Port={port}" }.Concat(Settings))
                start.ArgumentList.Add(argument);
            process = Process.Start(start);
            process.OutputDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
            process.ErrorDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}"), Timeout = TimeSpan.FromMinutes(5) };
            for (var waited = 0; ; waited++)
            {
                try
                {
                    if ((await Client.GetAsync("/api")).IsSuccessStatusCode)
                        break;
                }
                catch (HttpRequestException) when (waited < 240 && !process.HasExited)
                {
                }
                await Task.Delay(500);
            }
            var signIn = await Client.PostAsync("/signin?loginName=admin&warehouse=T1.W1", null);
            var ssid = (string)Newtonsoft.Json.Linq.JObject.Parse(await signIn.Content.ReadAsStringAsync())["ssid"];
            Client.DefaultRequestHeaders.Add("ssid", ssid);
        }

        public Task DisposeAsync()
        {
            Client?.Dispose();
            if (process != null && !process.HasExited)
            {
                process.Kill(true);
                process.WaitForExit(10000);
            }
            process?.Dispose();
            return Task.CompletedTask;
        }

        /// <summary>The program the host project built, beside the tests' own build (Debug or Release).</summary>
        private static string FindProgram()
        {
            var configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent?.Parent?.Name ?? "Debug";
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                var program = Path.Combine(dir.FullName, "host", "bin", configuration, "net10.0", "SCM.WMS7.Host.dll");
                if (File.Exists(program))
                    return program;
            }
            return Path.Combine(AppContext.BaseDirectory, "SCM.WMS7.Host.dll");
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    [CollectionDefinition("program")]
    public class ProgramCollection : ICollectionFixture<ProgramHostFixture>
    {
    }
}
