// Stands in for the Playtesting launcher server (the sign-in service and the game's server that
// PlaytestingLauncherClient talks to under api/launcher/v1/). Not the real server: a small
// ASP.NET Core app that answers from its command line, its data folder and the requests it gets.
//
//   dotnet run --project stubs/PlaytestingLauncherServer -- --urls http://127.0.0.1:5080
//       --account tester --password secret [--display-name "Test Player"] --data DIR
//       [--access-lifetime SECONDS] [--device-interval SECONDS] [--device-lifetime SECONDS]
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace PlaytestingLauncherServer;

public static class LauncherServer
{
    public static async Task Main(string[] args)
    {
        var started = await StartAsync(args);
        Console.WriteLine("Playtesting launcher stand-in listening on " + started.Address);
        await started.App.WaitForShutdownAsync();
    }

    /// <summary>
    /// Builds and starts the stand-in; with --urls http://127.0.0.1:0 the system picks the port and
    /// Address tells which (tests run it in-process this way).
    /// </summary>
    public static async Task<StartedLauncherServer> StartAsync(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var options = LauncherServerOptions.From(builder.Configuration);
        builder.Services.AddSingleton(options);
        builder.Services.AddSingleton<LauncherState>();
        var app = builder.Build();

        // One line per part of the launcher; each lives in its own file.
        app.MapLauncherAuth();
        app.MapLauncherCatalog();
        app.UseLauncherMedia();
        app.MapSelfUpdate();

        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault()
            ?? throw new InvalidOperationException("The stand-in has no address; start it with --urls http://127.0.0.1:PORT.");
        return new StartedLauncherServer(app, new Uri(address.TrimEnd('/') + "/"));
    }
}

/// <summary>The running stand-in and the base URL a client points at.</summary>
public sealed record StartedLauncherServer(WebApplication App, Uri Address) : IAsyncDisposable
{
    public async ValueTask DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
    }
}

/// <summary>What the command line gives the stand-in; nothing else is configured.</summary>
public sealed record LauncherServerOptions(
    string DataDirectory,
    string Account,
    string Password,
    string DisplayName,
    TimeSpan AccessLifetime,
    TimeSpan DeviceInterval,
    TimeSpan DeviceLifetime)
{
    public static LauncherServerOptions From(IConfiguration configuration)
    {
        var account = configuration["account"] ?? "";
        var password = configuration["password"] ?? "";
        if (account.Length == 0 || password.Length == 0)
        {
            throw new ArgumentException("The stand-in needs --account USER and --password PASSWORD.");
        }
        var data = Path.GetFullPath(configuration["data"] ?? throw new ArgumentException("The stand-in needs --data DIR."));
        return new LauncherServerOptions(
            data,
            account,
            password,
            configuration["display-name"] ?? account,
            Seconds(configuration, "access-lifetime", 900),
            Seconds(configuration, "device-interval", 5),
            Seconds(configuration, "device-lifetime", 600));
    }

    private static TimeSpan Seconds(IConfiguration configuration, string key, int fallback) =>
        TimeSpan.FromSeconds(int.TryParse(configuration[key], out var value) && value >= 0 ? value : fallback);
}
