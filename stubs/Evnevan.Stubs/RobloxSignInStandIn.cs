// Stands in for Roblox's OAuth consent page (apis.roblox.com/oauth/v1/authorize) as a plain
// stand-in: the person in data/evnevan-api.json named by the "as" Roblox id (the first one
// without it) consents at once, and the code goes back to the app's loopback address. The
// project's API service trades the code for a session here too, checking the PKCE verifier.
using System.Text.Json.Nodes;

namespace Evnevan.Stubs;

internal static class RobloxSignInStandIn
{
    public static void Map(WebApplication app, RouteGroupBuilder api, EvnevanWorld world)
    {
        app.MapGet("/oauth/v1/authorize", (HttpContext http) =>
        {
            var query = http.Request.Query;
            string? Value(string key) => query[key].Count == 1 ? query[key][0] : null;
            var redirect = Value("redirect_uri");
            if (Value("client_id") is not { Length: >= 10 } client || !client.All(char.IsAsciiDigit)
                || Value("response_type") != "code" || Value("code_challenge_method") != "S256"
                || Value("code_challenge") is not { Length: 43 } challenge || Value("state") is not { Length: > 0 } state
                || redirect is null || !redirect.StartsWith("http://127.0.0.1:", StringComparison.Ordinal))
                return Results.BadRequest();
            var code = EvnevanWorld.Base64Url(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
            var consented = world.Either(http, _ =>
            {
                var user = Value("as") is { } robloxId
                    ? world.Users.FirstOrDefault(user => user["robloxUserId"]!.GetValue<string>() == robloxId)
                    : world.Users[0];
                if (user is null) return Results.NotFound();
                world.Codes[code] = (world.Id(user), challenge, redirect);
                return Results.Ok();
            });
            return consented is Microsoft.AspNetCore.Http.HttpResults.Ok
                ? Results.Redirect(redirect + "?code=" + code + "&state=" + Uri.EscapeDataString(state))
                : consented;
        }).RequireHost("apis.roblox.com");

        api.MapPost("/v1/auth/roblox", (HttpContext http, JsonObject body) => world.Either(http, _ =>
        {
            var code = body["code"]?.GetValue<string>();
            if (code is null || !world.Codes.Remove(code, out var granted)
                || body["redirectUri"]?.GetValue<string>() != granted.Redirect
                || body["codeVerifier"]?.GetValue<string>() is not { } verifier
                || EvnevanWorld.Challenge(verifier) != granted.Challenge)
                return Results.BadRequest();
            var user = world.User(granted.UserId)!;
            return Results.Json(new JsonObject { ["token"] = world.Open(user), ["me"] = world.Me(user) });
        }));
    }
}
