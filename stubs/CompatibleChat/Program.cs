// Stand-in for an OpenAI-compatible chat server (the kind a local model server exposes at
// /v1/chat/completions), which this machine cannot have. It runs no model: its answer is made
// from the request it receives (model, message count, last line of the user message, token budget),
// in the shape Beatrix's "compatible" provider reads. Loopback only.
// Run: dotnet run --project stubs/CompatibleChat [-- --port 1234]; tests start it in-process on an ephemeral port.
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CompatibleChat;

public static class ChatServer
{
    public static async Task Main(string[] args)
    {
        int port = args.Length == 2 && args[0] == "--port" ? int.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture) : 1234;
        await using var app = await StartAsync(port);
        Console.WriteLine(Endpoint(app));
        await app.WaitForShutdownAsync();
    }

    /// <summary>Starts on 127.0.0.1 (port 0 = any free port).</summary>
    public static async Task<WebApplication> StartAsync(int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        app.MapPost("/v1/chat/completions", Reply);
        await app.StartAsync();
        return app;
    }

    /// <summary>The chat-completions address the server listens on.</summary>
    public static string Endpoint(WebApplication app) =>
        app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First() + "/v1/chat/completions";

    static async Task<IResult> Reply(HttpRequest request)
    {
        JsonNode? body;
        try { body = await JsonNode.ParseAsync(request.Body); } catch (JsonException) { return Results.BadRequest(new { error = new { message = "body is not JSON" } }); }
        var messages = body?["messages"] as JsonArray; string? model = body?["model"]?.GetValue<string>();
        if (messages is null || messages.Count == 0 || string.IsNullOrWhiteSpace(model)) return Results.BadRequest(new { error = new { message = "model and messages are required" } });
        string user = messages.LastOrDefault(m => m?["role"]?.GetValue<string>() == "user")?["content"]?.GetValue<string>() ?? "";
        string last = user.Split('\n', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.Trim() ?? "";
        string content = $"Stand-in reply from {model}: {messages.Count} messages received, {user.Length} characters of user data, max_tokens {body?["max_tokens"]?.ToJsonString() ?? "unset"}. Last line: {last}";
        return Results.Json(new
        {
            id = "chatcmpl-stand-in", @object = "chat.completion", created = 0, model,
            choices = new[] { new { index = 0, finish_reason = "stop", message = new { role = "assistant", content } } },
            usage = new { prompt_tokens = 0, completion_tokens = 0, total_tokens = 0 }
        });
    }
}
