// Stands in for Evnevan Pro billing on the project's API service: the plans from
// data/evnevan-api.json, and everyone unpaid. Checkout and the portal only name Stripe pages
// (nothing is charged and no page exists); only a test's own POST /stand-in/pro makes a user Pro.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Evnevan.Stubs;

internal static class BillingStandIn
{
    public static void Map(RouteGroupBuilder api, EvnevanWorld world)
    {
        api.MapGet("/v1/billing", (HttpContext http) => world.Either(http, caller => Results.Json(new JsonObject
        {
            ["signedIn"] = caller is not null,
            ["pro"] = caller?["pro"]?.DeepClone() ?? new JsonObject { ["active"] = false, ["plan"] = null, ["until"] = null },
            ["plans"] = world.Data["plans"]!.DeepClone(),
            ["canManage"] = caller?["pro"] is not null,
        })));

        api.MapPost("/v1/billing/checkout", (HttpContext http, JsonObject body) => world.Signed(http, caller =>
            Plan(world, body["plan"]?.GetValue<string>()) is null
                ? Results.BadRequest()
                : Results.Json(new { url = "https://checkout.stripe.com/c/pay/cs_test_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)) })));

        api.MapPost("/v1/billing/portal", (HttpContext http) => world.Signed(http, caller =>
            caller["pro"] is null
                ? Results.Conflict()
                : Results.Json(new { url = "https://billing.stripe.com/p/session/test_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)) })));

        // The test's own lever: a paid plan for one user, as if Stripe had confirmed it.
        api.MapPost("/stand-in/pro", (HttpContext http, JsonObject body) => world.Either(http, _ =>
        {
            var user = world.User(body["userId"]?.GetValue<string>());
            var plan = Plan(world, body["plan"]?.GetValue<string>());
            if (user is null || plan is null) return Results.BadRequest();
            var days = plan == "yearly" ? 365 : 30;
            user["pro"] = new JsonObject
            {
                ["active"] = true,
                ["plan"] = plan,
                ["until"] = EvnevanWorld.Stamp(DateTimeOffset.UtcNow.AddDays(days)),
            };
            return Results.NoContent();
        }));
    }

    private static string? Plan(EvnevanWorld world, string? name) =>
        world.Data["plans"]!.AsArray().Any(plan => plan!["plan"]!.GetValue<string>() == name) ? name : null;
}
