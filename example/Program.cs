// The example: plays the engine's part and starts the game.
//   -server       a dedicated server (the account service must be reachable at ServerConfig's URL)
//   -host NAME    also stands in for the Login scene: a join ticket for NAME, then server and client in one process
using System;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using Valberex.Client;
using Valberex.Network;
using Valberex.Server;
using Valberex.Services;

namespace Valberex.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int host = Array.IndexOf(args, "-host");
            bool client = host >= 0;
            if (Array.IndexOf(args, "-server") < 0 && (!client || host + 1 >= args.Length))
            {
                Console.Error.WriteLine("Usage: -server | -host NAME");
                return 2;
            }

            if (client)
            {
                try
                {
                    GameSession.Join = World.Ticket(args[host + 1]);
                }
                catch (Exception e) when (e is InvalidOperationException || e is System.Net.Http.HttpRequestException)
                {
                    Console.Error.WriteLine(e.Message);
                    return 1;
                }
            }

            World.Build(client);
            bool announced = false;
            using var stop = new CancellationTokenSource();
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;
                stop.Cancel();
            };
            using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
            {
                context.Cancel = true;
                stop.Cancel();
            });

            var clock = Stopwatch.StartNew();
            long frame = 0;
            while (!stop.IsCancellationRequested && !Application.quitRequested)
            {
                EngineLoop.Frame(World.FrameSeconds);
                frame++;
                if (client && !announced && PlayerController.Local != null)
                {
                    announced = true;
                    var me = PlayerController.Local.GetComponent<PlayerIdentity>();
                    Debug.Log($"[Valberex] Local player spawned: {me.DisplayName}, {me.Class}, level {me.GetComponent<PlayerStats>().Level}.");
                }
                // The client's session is over (a refused login, a kick, a lost server) and the Login
                // scene would take over to show why: standing in for it, the example says why and ends.
                if (client && SceneManager.GetActiveScene().name == NetworkBootstrap.LoginSceneName) break;
                double ahead = frame * World.FrameSeconds - clock.Elapsed.TotalSeconds;
                if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
            }

            // Ctrl+C, SIGTERM and the settings page's quit are the user's own; a session that ended
            // by itself says why. Either way the player quits as the engine does, which stops the
            // server and so stores every body still in the world, and the stores are waited for.
            bool asked = stop.IsCancellationRequested || Application.quitRequested;
            Application.Quit();
            World.CallsAnswered(10000);
            EngineLoop.Reset();
            if (asked || string.IsNullOrEmpty(GameSession.LastError)) return 0;
            Console.Error.WriteLine(GameSession.LastError);
            return 1;
        }
    }
}
