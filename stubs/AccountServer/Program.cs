// Stand-in for the account service that the plug-in signs in to (https://account.example).
// It signs one configured user in (--FirstName, --LastName; --ExpiresIn seconds, default 3600)
// and issues random tokens, kept in memory while it runs.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

AccountServer.Build(args).Run();

public static class AccountServer
{
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.Create(args);
        var user = new { first_name = app.Configuration["FirstName"], last_name = app.Configuration["LastName"] };
        var expiresIn = app.Configuration.GetValue("ExpiresIn", 3600);
        var tokensByState = new ConcurrentDictionary<string, object>();
        var usersByAccessToken = new ConcurrentDictionary<string, object>();
        var unusedRefreshTokens = new ConcurrentDictionary<string, bool>();

        object Issue()
        {
            var accessToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            var refreshToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            usersByAccessToken[accessToken] = user;
            unusedRefreshTokens[refreshToken] = true;
            return new { access_token = accessToken, refresh_token = refreshToken, expires_in = expiresIn };
        }

        // The login page: loading it signs the user in for the state.
        app.MapGet("/desktop-login/", (string? state) =>
        {
            if (string.IsNullOrEmpty(state))
            {
                return Results.BadRequest();
            }

            tokensByState[state] = Issue();
            return Results.Text("Signed in. This page can be closed.");
        });

        app.MapGet("/wp-json/oauth/state/token/{state}", (string state) =>
            tokensByState.TryGetValue(state, out var token) ? Results.Json(token) : Results.Json(new { status = "pending" }));

        // A refresh token works once. The error comes with status 200, as a body for the plug-in.
        app.MapPost("/oauth/token", (JsonElement request) =>
            request.TryGetProperty("refresh_token", out var refreshToken) && unusedRefreshTokens.TryRemove(refreshToken.GetString() ?? "", out _)
                ? Results.Json(Issue())
                : Results.Json(new { error = "invalid_grant" }));

        app.MapPost("/wp-json/licensing/v1/user", (HttpRequest request) =>
            usersByAccessToken.TryGetValue(request.Headers.Authorization.ToString().Replace("Bearer ", ""), out var tokenUser)
                ? Results.Json(tokenUser)
                : Results.Unauthorized());

        return app;
    }
}
