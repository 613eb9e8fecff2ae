/*
 * Polishes dictation by running the Cursor CLI, while model listing uses Cursor's HTTP API with a
 * Bearer key. TransformAsync builds one prompt from the shared instruction plus the dictation
 * wrapped in tags, and hands it with the key to an ICursorCliRunner. CursorCliRunner creates a
 * fresh temporary folder, tries each candidate executable until one starts, and passes the key
 * through an environment variable. It drains both output pipes before checking cancellation, then
 * deletes the folder whether the run succeeded or not.
 */
using System.Net;
using System.Net.Http.Headers;

namespace Murmur.Core;

/// <summary>Immutable result from an owned CLI process.</summary>
public sealed record CursorCliResult(int ExitCode, string Output);

/// <summary>
/// Polish through the Cursor CLI in ask mode.
/// </summary>
public sealed class CursorTextTransformProvider : ITextTransformProvider
{
    private readonly HttpClient _client;
    /// <summary>
    /// Injected so the process launch can be replaced by any ICursorCliRunner.
    /// </summary>
    private readonly ICursorCliRunner _runner;

    public CursorTextTransformProvider(HttpClient client, ICursorCliRunner runner)
    { _client = client; _runner = runner; }

    public string Id => "cursor";
    public string DisplayName => "Cursor";

    public async Task<IReadOnlyList<string>> ListModelsAsync(
        string apiKey, CancellationToken cancellationToken)
    {
        TextProviderHttp.RequireKey(DisplayName, apiKey);
        using var request = new HttpRequestMessage(
            HttpMethod.Get, "https://api.cursor.com/v0/models");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        using var document = await TextProviderHttp
            .SendAsync(_client, request, DisplayName, cancellationToken).ConfigureAwait(false);
        // The "models" array holds plain strings; null entries become empty strings.
        return document.RootElement.GetProperty("models").EnumerateArray()
            .Select(model => model.GetString() ?? "").ToArray();
    }

    public async Task<string> TransformAsync(string apiKey, string model,
        TextTransformKind kind, TextTransformStyle style, string text,
        string? targetLanguage, CancellationToken cancellationToken)
    {
        TextProviderHttp.Validate(DisplayName, apiKey, model, text, targetLanguage);
        // The tags separate the instruction from the dictation; the text is inserted verbatim
        // between them.
        var prompt = GeminiTextTransformProvider.Instruction(kind, style, targetLanguage)
            + "\n\nThe dictation is everything between the tags.\n<dictation>\n"
            + text + "\n</dictation>";
        // The model and the whole prompt are each a single argument; the key travels separately,
        // not on the command line.
        var result = await _runner.RunAsync(
            ["-p", "--mode", "ask", "--trust", "--output-format", "text", "--model", model, prompt],
            apiKey, cancellationToken).ConfigureAwait(false);
        // On a non-zero exit, the output is discarded and not inspected.
        if (result.ExitCode != 0)
            throw new InvalidOperationException(
                $"Cursor CLI exited with code {result.ExitCode}. Check the key and the model.");
        return TextProviderHttp.Checked(DisplayName, result.Output);
    }
}

/// <summary>
/// Runs the Cursor CLI directly, without a shell, in a throwaway working folder.
/// </summary>
public sealed class CursorCliRunner : ICursorCliRunner
{
    public async Task<CursorCliResult> RunAsync(
        IReadOnlyList<string> arguments, string apiKey, CancellationToken cancellationToken)
    {
        // A GUID-named folder per call keeps concurrent runs from sharing a working directory.
        var folder = Path.Combine(Path.GetTempPath(), "dorveren-dictate-cursor-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            // Tries "agent", then ~/.local/bin/agent, then "cursor-agent", then
            // ~/.local/bin/cursor-agent; the first that starts is used.
            foreach (var executable in Candidates())
            {
                var info = new System.Diagnostics.ProcessStartInfo(executable)
                {
                    WorkingDirectory = folder,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                foreach (var argument in arguments) info.ArgumentList.Add(argument);
                // The key is given only to the child process's environment.
                info.Environment["CURSOR_API_KEY"] = apiKey;
                using var process = new System.Diagnostics.Process { StartInfo = info };
                // A Win32Exception, such as when the executable is not found, moves on to the next
                // candidate; other exceptions propagate.
                try { process.Start(); } catch (System.ComponentModel.Win32Exception) { continue; }
                // Closing stdin keeps the agent from waiting for interactive input.
                process.StandardInput.Close();
                // Cancellation kills the whole process tree; the InvalidOperationException thrown
                // when the process has already exited is swallowed.
                using var cancellation = cancellationToken.Register(() =>
                {
                    try { process.Kill(entireProcessTree: true); }
                    catch (InvalidOperationException) { }
                });
                // Do not pass a cancelled token into post-kill pipe reads. They
                // intentionally drain the now-closed handles so cancellation
                // cannot deadlock on a child's unread output buffer.
                var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
                // stderr is read concurrently while stdout is awaited, so neither pipe can fill
                // and block the child.
                var output = await process.StandardOutput.ReadToEndAsync(CancellationToken.None)
                    .ConfigureAwait(false);
                // Waits for exit only after stdout has reached end of stream.
                await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
                await error.ConfigureAwait(false);
                // Report cancellation only after the pipes have been drained.
                cancellationToken.ThrowIfCancellationRequested();
                // Once a candidate has started, its result is returned whatever the exit code, and
                // later candidates are not tried.
                return new CursorCliResult(process.ExitCode, output);
            }
            // Reached only when no candidate could be started.
            throw new InvalidOperationException(
                "Cursor CLI (agent) not found. Install it from cursor.com/cli, or choose another provider.");
        }
        finally
        {
            // Runs on success, failure and cancellation; deletion errors are ignored so they
            // cannot mask the real outcome.
            try { Directory.Delete(folder, recursive: true); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// With UseShellExecute off, bare names are resolved through PATH, and the ~/.local/bin paths
    /// cover installs that are not on PATH.
    /// </summary>
    private static IEnumerable<string> Candidates()
    {
        var bin = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.UserProfile), ".local", "bin");
        foreach (var name in new[] { "agent", "cursor-agent" })
        {
            yield return name;
            yield return Path.Combine(bin, name);
        }
    }
}
