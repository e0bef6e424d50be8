// The example's world for the tests: the account service stand-in in this process, the server
// started as -server would, frames run on demand and characters logged in by ticket.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using FishNet.Connection;
using Newtonsoft.Json;
using UnityEngine;
using Valberex.Example;
using Valberex.Network;
using Valberex.Services;
using Xunit;

// The engine stand-in and the game keep statics: one world at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Valberex.Tests
{
    [CollectionDefinition("World")]
    public sealed class WorldCollection : ICollectionFixture<WorldFixture> { }

    public sealed class WorldFixture : IDisposable
    {
        static readonly Lazy<string> Service = new Lazy<string>(StartAccountService);
        static readonly Lazy<AccountService.Seed> Seed = new Lazy<AccountService.Seed>(() =>
            JsonConvert.DeserializeObject<AccountService.Seed>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json"))));
        public World World { get; private set; }

        public WorldFixture()
        {
            World.AccountServiceUrl = Service.Value;
            PlayerPrefs.FilePath = Path.Combine(Path.GetTempPath(), $"valberex-tests-{Environment.ProcessId}.json");
            Build();
        }

        /// <summary>Builds the world and starts its server as -server would; again after a quit ended it.</summary>
        public void Build()
        {
            GameSession.Join = null;
            World = World.Build(client: true);
            World.Network.ServerManager.StartConnection();
            Run(1);
        }

        public void Dispose() => EngineLoop.Reset();

        public void Run(int frames)
        {
            for (int i = 0; i < frames; i++) EngineLoop.Frame(World.FrameSeconds);
        }

        /// <summary>Runs frames until the condition holds (awaited HTTP calls need real time too).</summary>
        public bool RunUntil(Func<bool> done, double seconds = 10)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed.TotalSeconds > seconds) return false;
                EngineLoop.Frame(World.FrameSeconds);
                Thread.Sleep(1);
            }
            return true;
        }

        /// <summary>Opens one more client connection that sends the ticket, as the joined world scene does.</summary>
        public NetworkConnection Connect(string ticket)
        {
            GameSession.Join = new GameSession.JoinInfo { Host = "127.0.0.1", Port = World.Port, JoinTicket = ticket };
            NetworkConnection connection = null;
            World.InFrame(() =>
            {
                World.Network.ClientManager.StartConnection("127.0.0.1", World.Port);
                connection = World.Network.ClientManager.Connection;
            });
            Run(1);
            return connection;
        }

        /// <summary>Logs the character in with a fresh ticket and returns its spawned body.</summary>
        public PlayerIdentity Login(string name) => Login(name, out _);

        /// <summary>
        /// A body that leaves stores its progress, so unless told otherwise the character starts
        /// from its seed data: once the calls under way (its save among them) are answered, the
        /// seed is stored over it.
        /// </summary>
        public PlayerIdentity Login(string name, out NetworkConnection connection, bool fromSeed = true)
        {
            if (fromSeed)
            {
                Assert.True(World.CallsAnswered(10000), "account service calls unanswered");
                var api = new GameServerApi(Service.Value, ServerConfig.Instance.ServerKey);
                Assert.True(api.SaveCharacterAsync(Seed.Value.Characters.First(c => c.Name == name)).GetAwaiter().GetResult().Ok);
            }
            var c = connection = Connect(World.Ticket(name).JoinTicket);
            Assert.True(RunUntil(() => c.FirstObject != null), $"{name} was not spawned: {GameSession.LastError}");
            return c.FirstObject.GetComponent<PlayerIdentity>();
        }

        static string StartAccountService()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string url = $"http://127.0.0.1:{port}";
            var main = typeof(AccountService.AccountStore).Assembly.EntryPoint;
            new Thread(() => main.Invoke(null, new object[] { new[] { "--urls", url } })) { IsBackground = true }.Start();
            using var http = new HttpClient();
            for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < 30; Thread.Sleep(50))
            {
                try
                {
                    http.GetAsync(url + "/rankings").GetAwaiter().GetResult();
                    return url;
                }
                catch (HttpRequestException) { }
            }
            throw new InvalidOperationException("The account service stand-in did not start at " + url);
        }
    }
}
