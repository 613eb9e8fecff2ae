/*
 * Tests each text-transform provider against canned replies from FakeHttp. The tests cover the
 * request each provider builds, how it reads the answer, and the errors it raises for refused,
 * cut-off or blocked replies. They also cover how it lists models. The last test covers the input
 * checks shared by all providers, which must fail before any request is sent.
 */
using System.Net;
using Murmur.Core;

namespace Murmur.Tests;

public class ProviderTests
{
    /// <summary>
    /// Pairs a provider built over a FakeHttp client with that handler, so the test can read the
    /// request the provider sent.
    /// </summary>
    private static (T Provider, FakeHttp Http) With<T>(Func<HttpClient, T> create, string body, HttpStatusCode status = HttpStatusCode.OK)
    {
        var http = new FakeHttp(status, body);
        return (create(new HttpClient(http)), http);
    }

    /// <summary>
    /// A polish of "hello there" with key "k" and model "model-1". Later assertions rely on these
    /// values.
    /// </summary>
    private static Task<string> Polish(ITextTransformProvider provider, string key = "k") =>
        provider.TransformAsync(key, "model-1", TextTransformKind.Polish, TextTransformStyle.Polish, "hello there", "English", CancellationToken.None);

    [Fact]
    public async Task ClaudeSendsTheInstructionAsSystemAndReadsTextBlocks()
    {
        var (claude, http) = With(client => new ClaudeTextTransformProvider(client),
            """{"stop_reason":"end_turn","content":[{"type":"text","text":" Hello "},{"type":"tool_use"},{"type":"text","text":"there."}]}""");

        // The text blocks are joined and trimmed, and the tool_use block is skipped: " Hello "
        // plus "there." gives "Hello there.".
        Assert.Equal("Hello there.", await Polish(claude));
        Assert.Equal("https://api.anthropic.com/v1/messages", http.Request!.RequestUri!.ToString());
        Assert.Equal("k", http.Request.Headers.GetValues("x-api-key").Single());
        Assert.Contains("\"max_tokens\":16000", http.Body);
        Assert.Contains("\"system\":\"Polish the supplied dictation", http.Body);

        // A refusal gives a fixed message, and a reply cut off at max_tokens throws as well.
        var (refused, _) = With(client => new ClaudeTextTransformProvider(client), """{"stop_reason":"refusal"}""");
        Assert.Equal("Claude declined this text. Original retained.",
            (await Assert.ThrowsAsync<InvalidOperationException>(() => Polish(refused))).Message);
        var (cut, _) = With(client => new ClaudeTextTransformProvider(client), """{"stop_reason":"max_tokens","content":[]}""");
        await Assert.ThrowsAsync<InvalidOperationException>(() => Polish(cut));
    }

    [Fact]
    public async Task ClaudeListsModelsPageByPage()
    {
        var (claude, http) = With(client => new ClaudeTextTransformProvider(client),
            """{"data":[{"id":"claude-a"}],"has_more":false,"last_id":"claude-a"}""");

        Assert.Equal(["claude-a"], await claude.ListModelsAsync("k", CancellationToken.None));
        // Models are requested with a limit of 1000, and has_more false ends the listing after one
        // page.
        Assert.Equal("https://api.anthropic.com/v1/models?limit=1000", http.Request!.RequestUri!.ToString());
    }

    [Fact]
    public async Task OpenAiSendsChatMessagesAndListsOnlyChatModels()
    {
        var (openAi, http) = With(client => new OpenAiTextTransformProvider(client),
            """{"choices":[{"finish_reason":"stop","message":{"content":"Hello there."}}]}""");

        Assert.Equal("Hello there.", await Polish(openAi));
        Assert.Equal("Bearer k", http.Request!.Headers.Authorization!.ToString());
        Assert.Contains("\"max_completion_tokens\":16000", http.Body);
        Assert.Contains("{\"role\":\"user\",\"content\":\"hello there\"}", http.Body);

        // A length finish reason marks a cut-off reply, so even the partial "Hel" is refused.
        var (cut, _) = With(client => new OpenAiTextTransformProvider(client),
            """{"choices":[{"finish_reason":"length","message":{"content":"Hel"}}]}""");
        await Assert.ThrowsAsync<InvalidOperationException>(() => Polish(cut));

        var (models, _) = With(client => new OpenAiTextTransformProvider(client),
            """{"data":[{"id":"gpt-4o"},{"id":"gpt-4o-audio-preview"},{"id":"o3-mini"},{"id":"whisper-1"}]}""");
        // The audio-preview and whisper ids are left out, and o3-mini comes before gpt-4o, unlike
        // in the reply.
        Assert.Equal(["o3-mini", "gpt-4o"], await models.ListModelsAsync("k", CancellationToken.None));
    }

    [Fact]
    public async Task GeminiSendsTheModelInThePathAndSkipsThoughts()
    {
        var (gemini, http) = With(client => new GeminiTextTransformProvider(client),
            """{"candidates":[{"finishReason":"STOP","content":{"parts":[{"text":"plan","thought":true},{"text":"Hello there."}]}}]}""");

        // Parts marked as thought are skipped, and the model goes in the path rather than in the
        // body.
        Assert.Equal("Hello there.", await Polish(gemini));
        Assert.Equal("https://generativelanguage.googleapis.com/v1beta/models/model-1:generateContent", http.Request!.RequestUri!.ToString());
        Assert.Contains("\"max_output_tokens\":8192", http.Body);

        // No candidates gives the "possibly blocked" message.
        var (blocked, _) = With(client => new GeminiTextTransformProvider(client), """{"candidates":[]}""");
        Assert.Equal("Gemini returned no text (possibly blocked).",
            (await Assert.ThrowsAsync<InvalidOperationException>(() => Polish(blocked))).Message);

        var (models, _) = With(client => new GeminiTextTransformProvider(client),
            """{"models":[{"name":"models/gemini-x","supportedGenerationMethods":["generateContent"]},{"name":"models/embed","supportedGenerationMethods":["embedContent"]}]}""");
        // Only models that support generateContent are listed, with the models/ prefix removed.
        Assert.Equal(["gemini-x"], await models.ListModelsAsync("k", CancellationToken.None));
    }

    [Fact]
    public async Task CursorRunsTheAgentWithTheDictationBetweenTags()
    {
        var runner = new FakeRunner(new CursorCliResult(0, " Hello there.\n"));
        var (cursor, http) = With(client => new CursorTextTransformProvider(client, runner), """{"models":["auto","gpt-5"]}""");

        // The runner's output comes back with its leading space and trailing newline trimmed. The
        // key is handed to the runner directly.
        Assert.Equal("Hello there.", await Polish(cursor));
        Assert.Equal("k", runner.ApiKey);
        // Every argument but the last is fixed. The last is the prompt, which ends with the
        // dictation between tags.
        Assert.Equal(["-p", "--mode", "ask", "--trust", "--output-format", "text", "--model", "model-1"], runner.Arguments![..^1]);
        Assert.EndsWith("<dictation>\nhello there\n</dictation>", runner.Arguments[^1]);
        // Model listing goes over HTTP rather than through the runner.
        Assert.Equal(["auto", "gpt-5"], await cursor.ListModelsAsync("k", CancellationToken.None));
        Assert.Equal("https://api.cursor.com/v0/models", http.Request!.RequestUri!.ToString());

        var failing = new CursorTextTransformProvider(new HttpClient(), new FakeRunner(new CursorCliResult(1, "secret")));
        // A nonzero exit code gives a fixed message that leaves out the runner's output.
        Assert.Equal("Cursor CLI exited with code 1. Check the key and the model.",
            (await Assert.ThrowsAsync<InvalidOperationException>(() => Polish(failing))).Message);
    }

    [Fact]
    public async Task SharedChecksRefuseBadInputAndFailedReplies()
    {
        var (openAi, http) = With(client => new OpenAiTextTransformProvider(client), "{}", HttpStatusCode.Unauthorized);

        // A whitespace key is rejected with a message naming the provider.
        Assert.Equal("Enter a OpenAI API key.", (await Assert.ThrowsAsync<InvalidOperationException>(() => Polish(openAi, " "))).Message);
        // A model name containing a path step, a 16,001-character text and a 61-character target
        // language are each rejected.
        await Assert.ThrowsAsync<InvalidOperationException>(() => openAi.TransformAsync(
            "k", "../x", TextTransformKind.Polish, TextTransformStyle.Polish, "hi", null, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => openAi.TransformAsync(
            "k", "m", TextTransformKind.Polish, TextTransformStyle.Polish, new string('a', 16_001), null, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => openAi.TransformAsync(
            "k", "m", TextTransformKind.Translate, TextTransformStyle.Polish, "hi", new string('a', 61), CancellationToken.None));
        // None of the rejected calls reached HTTP.
        Assert.Null(http.Request);
        // HTTP 401 becomes a message with the provider name and the status code.
        Assert.Equal("OpenAI HTTP 401. Check API key, model, billing and quota.",
            (await Assert.ThrowsAsync<InvalidOperationException>(() => Polish(openAi))).Message);
    }
}

/// <summary>
/// Keeps its own array copy of the arguments and the key, then returns the given result.
/// </summary>
internal sealed class FakeRunner(CursorCliResult result) : ICursorCliRunner
{
    public string[]? Arguments { get; private set; }
    public string? ApiKey { get; private set; }

    public Task<CursorCliResult> RunAsync(IReadOnlyList<string> arguments, string apiKey, CancellationToken cancellationToken)
    {
        Arguments = [.. arguments];
        ApiKey = apiKey;
        return Task.FromResult(result);
    }
}
