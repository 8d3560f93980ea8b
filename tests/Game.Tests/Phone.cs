using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A phone running the game through the Player's API in a load context of its own, so that each
/// one starts from a fresh app (the game's and the engine's static state included). Time runs in
/// fixed steps; data lives in its own folder unless one is given (a restart of the same phone).
/// </summary>
public sealed class Phone : IDisposable
{
    static readonly string bin = AppContext.BaseDirectory;

    sealed class Context : AssemblyLoadContext
    {
        public Context() : base(true) { }

        protected override Assembly Load(AssemblyName name)
        {
            var path = Path.Combine(bin, name.Name + ".dll");
            var shared = name.Name.StartsWith("System") || name.Name.StartsWith("Microsoft") || name.Name.StartsWith("xunit");
            return !shared && File.Exists(path) ? LoadFromAssemblyPath(path) : null;
        }
    }

    // phones keep Iran's clock, the game's market, so a slip between the phone's local time and the server's UTC shows
    static Phone()
    {
        Environment.SetEnvironmentVariable("TZ", "Asia/Tehran");
        TimeZoneInfo.ClearCachedData();
    }

    readonly Context context = new Context();
    readonly dynamic host;
    public readonly string DataDir;

    public Phone(string dataDir = null, bool english = true, int seed = 1)
    {
        DataDir = dataDir ?? Directory.CreateTempSubdirectory("phone").FullName;
        var prefs = Path.Combine(DataDir, "PlayerPrefs.json");
        if (english && !File.Exists(prefs))
            File.WriteAllText(prefs, "{\"Localize.language\": 0}");
        var player = context.LoadFromAssemblyPath(Path.Combine(bin, "Player.dll"));
        host = player.GetType("Player.PlayerHost").GetMethod("Start").Invoke(null, new object[] { DataDir, 0.05f, seed });
        Type("UnityEngine.StandIn.Host").GetProperty("PrintLogs").SetValue(null, false);
    }

    /// <summary>
    /// Runs a command of the Player; a command the Player could not carry out fails the test
    /// </summary>
    /// <summary>
    /// A new phone on its offline page: the start screen's offline button, without the server
    /// </summary>
    public static Phone Offline()
    {
        var phone = new Phone();
        Assert.True(phone.WaitFor("V 1.0.0"));
        phone.Do("call Initializer.GoOfflineOnly");
        Assert.True(phone.WaitFor("Player2"));
        return phone;
    }

    public string Do(string command)
    {
        string output = host.Execute(command);
        if (output.StartsWith("error:") || output.Contains("\nerror:"))
            throw new InvalidOperationException(command + ": " + output);
        return output;
    }

    public string Screen() => Do("show");

    /// <summary>
    /// Runs frames until a text on the screen contains the text, for at most that many seconds
    /// of real time, so that answers of the server have time to come
    /// </summary>
    public bool WaitFor(string text, float seconds = 30) => Until(() => ((System.Collections.IEnumerable)host.Texts()).Cast<string>().Any(x => x.Contains(text)), seconds);

    public bool Until(Func<bool> condition, float seconds = 30)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            Type("UnityEngine.StandIn.Host").GetMethod("MakeCurrent").Invoke(null, null);
            if (condition())
                return true;
            Frame();
            System.Threading.Thread.Sleep(1);
        }
        return false;
    }

    public void Wait(float seconds) => Do("wait " + seconds.ToString(System.Globalization.CultureInfo.InvariantCulture));

    public void Frame() => Type("UnityEngine.StandIn.Host").GetMethod("Frame").Invoke(null, null);

    public Type Type(string name) =>
        context.Assemblies.Select(a => a.GetType(name)).FirstOrDefault(t => t != null) ?? throw new ArgumentException(name);

    /// <summary>
    /// Follows fields and properties, public or not, from a static member of a type
    /// </summary>
    public object Get(string typeName, params string[] members)
    {
        object value = null;
        var type = Type(typeName);
        foreach (var member in members)
        {
            value = Member(type, member, value);
            type = value?.GetType();
        }
        return value;
    }

    public static object Member(Type type, string name, object target)
    {
        const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        for (var t = type; t != null; t = t.BaseType)
        {
            var field = t.GetField(name, flags);
            if (field != null) return field.GetValue(target);
            var property = t.GetProperty(name, flags);
            if (property != null) return property.GetValue(target);
        }
        throw new MissingMemberException(type.Name, name);
    }

    public string PathOf(object gameObject) => (string)Type("Player.PlayerHost").GetMethod("PathOf").Invoke(null, new[] { gameObject });

    public string OpenedUrl => (string)Get("UnityEngine.StandIn.Host", "LastOpenedUrl");

    public void Dispose()
    {
        if (!host.Ended)
            Do("quit");
        context.Unload();
    }
}

/// <summary>
/// The server stand-in with a fresh state, on the ports of the game's configuration
/// </summary>
public sealed class TestServer : IDisposable
{
    // started and stopped off the test thread, whose context is the last phone's main thread
    public readonly Microsoft.AspNetCore.Builder.WebApplication App = System.Threading.Tasks.Task.Run(() => Server.ServerApp.Start()).GetAwaiter().GetResult();

    public Server.ServerState State => (Server.ServerState)App.Services.GetService(typeof(Server.ServerState));

    // disposed too, so that its file watchers do not run out the system's inotify instances
    public void Dispose() => System.Threading.Tasks.Task.Run(async () => { await App.StopAsync(); await App.DisposeAsync(); }).GetAwaiter().GetResult();
}
