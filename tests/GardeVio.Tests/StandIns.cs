using Microsoft.AspNetCore.Builder;

namespace GardeVio.Tests;

/// <summary>Starts a stand-in server in-process on a free loopback port.</summary>
internal static class StandIns
{
    public static async Task<WebApplication> StartAsync(Func<string[], WebApplication> create)
    {
        var app = create(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        return app;
    }

    public static string Address(this WebApplication app) => app.Urls.First() + "/";
}
