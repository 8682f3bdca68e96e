/*
 * Runs the built program as a child dotnet process in a new temporary folder and points its SQLite
 * database and folder broker there through environment variables. It also gives tests ways to drop
 * message files into the input topic, build the program's services in-process over a database
 * file, write message JSON, and poll until a condition holds. The constructor returns only once
 * the input topic folder exists, so a Drop after it has a folder to write into. Dispose ends the
 * whole process tree.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// The tests share the program's one dependency factory, and two started programs would compete
// for the machine.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Braroro.Italia.TC.Omnia.GreenSplitManager.Tests
{
    /// <summary>
    /// The program started as a user starts it, with its database and broker in a new folder.
    /// </summary>
    internal sealed class TestProgram : IDisposable
    {
        public const string InputTopic = "lock-relay-state";
        public const string OutputTopic = "green-split-timings";

        private readonly Process process;

        public TestProgram(params (string Name, string Value)[] settings)
        {
            this.Folder = NewFolder();
            ProcessStartInfo start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "GreenSplitManager.dll"))
            {
                WorkingDirectory = this.Folder,
                RedirectStandardOutput = true,
            };
            // The environment-variable provider reads a double underscore as a colon, so these
            // become ConnectionStrings:SQLite and MessageBroker:Folder. The program adds
            // environment variables after appsettings.json, so these values take precedence.
            start.Environment["ConnectionStrings__SQLite"] = $"Data Source={this.Database}";
            start.Environment["MessageBroker__Folder"] = Path.Combine(this.Folder, "broker");
            // Extra settings use the same double-underscore form. They are applied last, so they
            // can also replace the two settings above.
            foreach ((string name, string value) in settings)
            {
                start.Environment[name] = value;
            }

            this.process = Process.Start(start);
            // The redirected output is read and discarded, so the child's log lines cannot fill
            // the pipe and block it.
            this.process.OutputDataReceived += (sender, e) => { };
            this.process.BeginOutputReadLine();
            // The test fails if the folder does not appear within WaitFor's 30 seconds.
            WaitFor(() => Directory.Exists(this.Topic(InputTopic)));
        }

        public string Folder { get; }

        public string Database => Path.Combine(this.Folder, "greensplit.db");

        public string Topic(string topic) => Path.Combine(this.Folder, "broker", topic);

        /// <summary>
        /// Drops a message file into the input topic, written under another name first.
        /// </summary>
        public void Drop(string json)
        {
            // The broker reads only *.json files, so the half-written .tmp file is never read, and
            // the rename makes the complete file appear in one step. Random names mean the order
            // of several drops is not kept.
            string file = Path.Combine(this.Topic(InputTopic), Guid.NewGuid().ToString("N"));
            File.WriteAllText(file + ".tmp", json);
            File.Move(file + ".tmp", file + ".json");
        }

        public void Dispose()
        {
            // Passing true kills the child's descendants too. Waiting for exit comes before
            // Dispose.
            this.process.Kill(true);
            this.process.WaitForExit();
            this.process.Dispose();
        }

        public static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "GreenSplitManager.Tests", Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>
        /// The program's services, as its dependency factory registers them, over the given database.
        /// </summary>
        public static ServiceProvider Services(string database)
        {
            // Only the connection string is configured, which is enough for the repositories. The
            // SQLite registration creates the tables when the first repository is resolved.
            ServiceCollection services = new ServiceCollection();
            services.AddSingleton<IConfiguration>(new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string> { ["ConnectionStrings:SQLite"] = $"Data Source={database}" })
                .Build());
            DependencyFactory.Instance.Initialize(services);
            return services.BuildServiceProvider();
        }

        /// <summary>
        /// A message of colour samples, one LockRelayState measurement per asset.
        /// </summary>
        public static string Message(params (string Asset, (DateTime Time, int Color)[] Samples)[] measurements)
        {
            // The JSON is built by hand, with asset names inserted unescaped. Times use the
            // round-trip "O" format, and Type and Unit are written as enum names.
            return "{ \"Items\": [" + string.Join(",", measurements.Select(m =>
                $"{{ \"AssociatedAsset\": \"{m.Asset}\", \"Type\": \"LockRelayState\", \"Samples\": ["
                + string.Join(",", m.Samples.Select(s => $"{{ \"SampleTime\": \"{s.Time:O}\", \"Type\": {{ \"Type\": \"SignalColor\", \"Unit\": \"MainColor\" }}, \"Value\": {s.Color} }}"))
                + "] }")) + "] }";
        }

        public static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // This polls every 100 milliseconds for up to 30 seconds.
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(30))
            {
                Thread.Sleep(100);
            }

            // Checking again after the loop makes a timeout fail the test, while a condition met
            // at the last moment still passes.
            Assert.True(condition());
        }
    }
}
