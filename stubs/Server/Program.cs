// Stand-in of the game's server: the api (with the push socket and the match rooms) and the game
// center, on the ports of the game's EvvodexConfig, keeping its state in memory.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Server
{
    public static class ServerApp
    {
        public static void Main(string[] args)
        {
            var app = Start(args);
            Console.WriteLine("Server stand-in listening on " + string.Join(", ", app.Urls));
            app.WaitForShutdown();
        }

        /// <summary>
        /// Starts the server on the api and game center URLs of src/Resources/EvvodexConfig.json
        /// with a fresh state
        /// </summary>
        public static WebApplication Start(params string[] args)
        {
            var root = ProjectRoot();
            var config = JObject.Parse(File.ReadAllText(Path.Combine(root, "src", "Resources", "EvvodexConfig.json")));
            var profile = config["profiles"][(int)config["currentProfile"]];

            var state = new ServerState(Path.Combine(AppContext.BaseDirectory, "Data"), (string)profile["apiUrl"]);
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.Services.AddSingleton(state);
            var app = builder.Build();
            app.Urls.Add((string)profile["apiUrl"]);
            app.Urls.Add((string)profile["gamecenterUrl"]);

            app.UseWebSockets();
            app.Use(async (context, next) =>
            {
                context.Items[nameof(ServerState)] = state;
                try
                {
                    await next();
                }
                catch (ApiError error)
                {
                    await Api.WriteError(context, error);
                }
            });

            GameCenter.Map(app);
            General.Map(app);
            Push.Map(app);
            Shop.Map(app);
            Social.Map(app);
            Matches.Map(app);
            Rooms.Map(app);
            Clans.Map(app);

            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        internal static string ProjectRoot()
        {
            var starts = new[] { Environment.GetEnvironmentVariable("PLAYER_PROJECT_ROOT"), AppContext.BaseDirectory, Directory.GetCurrentDirectory() };
            foreach (var start in starts.Where(x => !string.IsNullOrEmpty(x)))
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                    if (File.Exists(Path.Combine(dir.FullName, "src", "Resources", "EvvodexConfig.json")))
                        return dir.FullName;
            throw new InvalidOperationException("src/Resources/EvvodexConfig.json not found above " + AppContext.BaseDirectory);
        }
    }
}
