/*
 * Runs a locally installed formula-recognition command-line tool on an image and turns its console
 * output into a LaTeX string inside a FormulaOcrResult. Tool discovery walks a fixed candidate
 * order, searching PATH for each executable, and for Python candidates also starts the interpreter
 * to confirm the module can be found; the first match wins. Every recognition call resolves the
 * tool again. Byte input is first written to a uniquely named temp file, while file input is used
 * in place. The tool's stdout and stderr are collected, noise lines are filtered out, and the last
 * line that looks like math becomes the formula.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using ElraNex.Core.Localization;
using ElraNex.Core.Ocr;

namespace ElraNex.Core.Ocr;

/// <summary>
/// Optional local CLI OCR without Ollama. Tries pix2tex and texify on PATH (formula images only).
/// Install: pip install pix2tex, or pip install texify.
/// </summary>
public static partial class LocalFormulaOcr
{
    /// <summary>
    /// FileName is what gets searched on PATH; ToolName is reported in results and also selects the
    /// argument layout in CreateProcessStartInfo; ModuleName is set only for PythonModule
    /// candidates and is what the import probe checks.
    /// </summary>
    private readonly record struct Candidate(string FileName, string ToolName, CandidateKind Kind, string? ModuleName = null);

    /// <summary>
    /// Executable candidates qualify just by being found on PATH, while PythonModule candidates
    /// also need a successful import probe.
    /// </summary>
    private enum CandidateKind
    {
        Executable,
        PythonModule
    }

    public static string InstallHint => CoreLocalizer.T("Ocr.CliInstallHint");

    /// <summary>
    /// Each call repeats the full PATH scan and may start a Python probe process, so it is not a
    /// cheap check.
    /// </summary>
    public static bool IsAvailable()
    {
        return TryResolveTool(out _, out _);
    }

    /// <summary>For diagnostics: which tool would run first.</summary>
    public static bool TryResolveTool(out string fileName, out string toolName)
    {
        // The order from EnumerateCandidates means a standalone pix2tex executable is preferred
        // over texify, and both over the Python module route, with python3 tried before python.
        foreach (var candidate in EnumerateCandidates())
        {
            if (candidate.Kind == CandidateKind.Executable)
            {
                var path = FindOnPath(candidate.FileName);
                if (string.IsNullOrEmpty(path))
                {
                    continue;
                }

                fileName = path;
                toolName = candidate.ToolName;
                return true;
            }

            if (candidate.Kind == CandidateKind.PythonModule)
            {
                var path = FindOnPath(candidate.FileName);
                // The probe runs only when the interpreter was found, so a missing python never
                // starts a process; ModuleName! relies on each PythonModule candidate in
                // EnumerateCandidates supplying a module name.
                if (!string.IsNullOrEmpty(path) && CanImportPythonModule(path, candidate.ModuleName!))
                {
                    fileName = path;
                    toolName = candidate.ToolName;
                    return true;
                }
            }
        }

        fileName = string.Empty;
        toolName = string.Empty;
        return false;
    }

    public static Task<FormulaOcrResult> RecognizeFileAsync(string imagePath, CancellationToken cancellationToken = default)
    {
        // A null or whitespace path throws, whereas a path that does not exist returns a failed
        // result instead.
        ArgumentException.ThrowIfNullOrWhiteSpace(imagePath);
        if (!File.Exists(imagePath))
        {
            return Task.FromResult(FormulaOcrResult.Fail(CoreLocalizer.Tf("Ocr.FileNotFound", imagePath)));
        }

        // deleteAfter is false because the caller's file must survive the run.
        return RecognizeCoreAsync(imagePath, deleteAfter: false, cancellationToken);
    }

    public static async Task<FormulaOcrResult> RecognizeBytesAsync(byte[] imageBytes, string extension = ".png", CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(imageBytes);
        if (imageBytes.Length == 0)
        {
            return FormulaOcrResult.Fail(CoreLocalizer.T("Ocr.EmptyImage"));
        }

        // Extension normalisation: "jpg" becomes ".jpg", and null or "  " becomes ".png".
        var ext = string.IsNullOrWhiteSpace(extension) ? ".png" : extension;
        if (!ext.StartsWith('.'))
        {
            ext = "." + ext;
        }

        // The GUID in "N" format is 32 hex digits without hyphens, so concurrent calls get
        // distinct temp names.
        var temp = Path.Combine(Path.GetTempPath(), $"elranex-ocr-{Guid.NewGuid():N}{ext}");
        await File.WriteAllBytesAsync(temp, imageBytes, cancellationToken).ConfigureAwait(false);
        return await RecognizeCoreAsync(temp, deleteAfter: true, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<FormulaOcrResult> RecognizeCoreAsync(string imagePath, bool deleteAfter, CancellationToken cancellationToken)
    {
        if (!TryResolveTool(out var fileName, out var toolName))
        {
            return FormulaOcrResult.Unavailable(InstallHint);
        }

        try
        {
            var (exitCode, stdout, stderr) = await RunToolAsync(fileName, toolName, imagePath, cancellationToken).ConfigureAwait(false);
            // Handles a cancellation that lands after the process has already exited; cancellation
            // during the wait instead surfaces as OperationCanceledException, which the catch
            // filter below lets through to the caller.
            if (cancellationToken.IsCancellationRequested)
            {
                return FormulaOcrResult.Fail(CoreLocalizer.T("Ocr.Cancelled"), toolName);
            }

            // stderr is read only when stdout gives no formula and the tool exited with code 0.
            var latex = ExtractLatex(stdout);
            if (string.IsNullOrWhiteSpace(latex) && exitCode == 0)
            {
                latex = ExtractLatex(stderr);
            }

            // A non-zero exit that still produced a recognisable formula counts as success. For
            // the failure message, stderr is preferred, stdout is the fallback, and the text is
            // cut to 280 characters.
            if (exitCode != 0 && string.IsNullOrWhiteSpace(latex))
            {
                var detail = string.IsNullOrWhiteSpace(stderr) ? stdout : stderr;
                detail = Truncate(detail.Trim(), 280);
                return FormulaOcrResult.Fail(
                    string.IsNullOrWhiteSpace(detail)
                        ? CoreLocalizer.Tf("Ocr.FailedExit", exitCode)
                        : CoreLocalizer.Tf("Ocr.FailedExitDetail", exitCode, detail),
                    toolName);
            }

            // Exit code 0 with nothing extracted gives the Empty status rather than Fail.
            if (string.IsNullOrWhiteSpace(latex))
            {
                return new FormulaOcrResult
                {
                    Status = FormulaOcrStatus.Empty,
                    ToolName = toolName,
                    Message = CoreLocalizer.T("Ocr.NoLatexReturned")
                };
            }

            return FormulaOcrResult.Ok(latex.Trim(), toolName);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Start failures and I/O errors become a failed result carrying the exception message.
            return FormulaOcrResult.Fail(CoreLocalizer.Tf("Ocr.CliFailed", ex.Message), toolName);
        }
        finally
        {
            // Only temp files from RecognizeBytesAsync are deleted, and deletion errors are
            // swallowed so they cannot replace the recognition result.
            if (deleteAfter)
            {
                try
                {
                    if (File.Exists(imagePath))
                    {
                        File.Delete(imagePath);
                    }
                }
                catch
                {
                    // ignored
                }
            }
        }
    }

    private static async Task<(int ExitCode, string Stdout, string Stderr)> RunToolAsync(
        string fileName,
        string toolName,
        string imagePath,
        CancellationToken cancellationToken)
    {
        var startInfo = CreateProcessStartInfo(fileName, toolName, imagePath);

        // Both streams are redirected and drained through events into StringBuilders, so a tool
        // that fills one pipe cannot stall while the other is being waited on.
        using var process = new Process { StartInfo = startInfo };
        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data is not null)
            {
                stdout.AppendLine(e.Data);
            }
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is not null)
            {
                stderr.AppendLine(e.Data);
            }
        };

        if (!process.Start())
        {
            throw new InvalidOperationException(CoreLocalizer.Tf("Ocr.CannotStartTool", toolName));
        }

        // Asynchronous reading may only begin after Start has succeeded.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        try
        {
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try
            {
                if (!process.HasExited)
                {
                    // The whole tree is killed because the tool may spawn child processes; the
                    // original cancellation is then rethrown.
                    process.Kill(entireProcessTree: true);
                }
            }
            catch
            {
                // ignored
            }

            throw;
        }

        return (process.ExitCode, stdout.ToString(), stderr.ToString());
    }

    private static ProcessStartInfo CreateProcessStartInfo(string fileName, string toolName, string imagePath)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // For "pix2tex-module" the resolved interpreter is run as "python -m pix2tex.cli <image>",
        // while the other tools receive only the image path. ArgumentList passes each item as a
        // separate argument, so paths with spaces need no manual quoting.
        if (string.Equals(toolName, "pix2tex-module", StringComparison.Ordinal))
        {
            startInfo.ArgumentList.Add("-m");
            startInfo.ArgumentList.Add("pix2tex.cli");
            startInfo.ArgumentList.Add(imagePath);
            return startInfo;
        }

        if (string.Equals(toolName, "texify", StringComparison.Ordinal))
        {
            startInfo.ArgumentList.Add(imagePath);
            return startInfo;
        }

        startInfo.ArgumentList.Add(imagePath);
        return startInfo;
    }

    private static IEnumerable<Candidate> EnumerateCandidates()
    {
        yield return new Candidate("pix2tex", "pix2tex", CandidateKind.Executable);
        yield return new Candidate("texify", "texify", CandidateKind.Executable);
        // Both Python candidates share the tool name "pix2tex-module", which is what routes them
        // to the -m argument layout.
        yield return new Candidate("python3", "pix2tex-module", CandidateKind.PythonModule, "pix2tex");
        yield return new Candidate("python", "pix2tex-module", CandidateKind.PythonModule, "pix2tex");
    }

    private static bool CanImportPythonModule(string pythonPath, string moduleName)
    {
        try
        {
            // The inline script exits with 0 only when importlib finds a spec for the module name
            // passed as sys.argv[1], so the module is located without being imported.
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = pythonPath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                ArgumentList =
                {
                    "-c",
                    "import importlib.util,sys; sys.exit(0 if importlib.util.find_spec(sys.argv[1]) else 1)",
                    moduleName
                }
            });

            if (process is null)
            {
                return false;
            }

            // The probe waits at most 3000 ms, and a timeout counts as unavailable.
            if (!process.WaitForExit(3000))
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                }
                catch
                {
                    // ignored
                }

                return false;
            }

            return process.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A rooted path that exists is returned as is. Otherwise each PATH directory is joined with
    /// the exact name in order, the first existing file wins, and entries that make Path.Combine
    /// throw are skipped.
    /// </summary>
    private static string? FindOnPath(string fileName)
    {
        if (Path.IsPathRooted(fileName) && File.Exists(fileName))
        {
            return fileName;
        }

        var pathVar = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        foreach (var dir in pathVar.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                var candidate = Path.Combine(dir, fileName);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            catch
            {
                // ignored
            }
        }

        return null;
    }

    /// <summary>Prefer the last non-noise line that looks like LaTeX or math.</summary>
    public static string? ExtractLatex(string output)
    {
        if (string.IsNullOrWhiteSpace(output))
        {
            return null;
        }

        // Lines are split on CR and LF, trimmed, and stripped of empties and noise. Example:
        // "Downloading weights\nPredicted LaTeX: x^{2}+1" drops the first line as noise and
        // returns "x^{2}+1", because the second line contains a caret.
        var lines = output
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(l => !IsNoiseLine(l))
            .ToList();

        if (lines.Count == 0)
        {
            return null;
        }

        foreach (var line in lines.AsEnumerable().Reverse())
        {
            if (LooksLikeLatex(line))
            {
                return CleanLatexLine(line);
            }
        }

        // When no remaining line looks like math, the last surviving line is still returned.
        return CleanLatexLine(lines[^1]);
    }

    private static bool IsNoiseLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return true;
        }

        var lower = line.ToLowerInvariant();
        // Matching is case-insensitive substring testing; lines that mention torch are kept only
        // when they look like LaTeX.
        return lower.Contains("downloading", StringComparison.Ordinal)
               || lower.Contains("loading checkpoint", StringComparison.Ordinal)
               || lower.Contains("warning", StringComparison.Ordinal)
               || lower.StartsWith("info:", StringComparison.Ordinal)
               || (lower.Contains("torch", StringComparison.Ordinal) && !LooksLikeLatex(line));
    }

    private static bool LooksLikeLatex(string line)
    {
        // Any backslash, caret, underscore or opening brace is enough to count as LaTeX. Otherwise
        // the regex requires the entire line to use only digits, ASCII letters, a few math
        // symbols, arithmetic operators, brackets, commas, periods and whitespace.
        if (line.Contains('\\') || line.Contains('^') || line.Contains('_') || line.Contains('{'))
        {
            return true;
        }

        return SimpleMathLineRegex().IsMatch(line);
    }

    private static string CleanLatexLine(string line)
    {
        var trimmed = line.Trim();
        // Removes a leading "Predicted LaTeX:" label regardless of case, then strips backticks at
        // both ends, so "predicted latex: `a_1`" becomes "a_1".
        if (trimmed.StartsWith("Predicted LaTeX:", StringComparison.OrdinalIgnoreCase))
        {
            trimmed = trimmed["Predicted LaTeX:".Length..].Trim();
        }
        else if (trimmed.StartsWith("Predicted Latex:", StringComparison.OrdinalIgnoreCase))
        {
            trimmed = trimmed["Predicted Latex:".Length..].Trim();
        }

        return trimmed.Trim('`');
    }

    /// <summary>
    /// For example, a 300-character detail becomes its first 280 characters plus "…", 281 in all.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max] + "…";

    /// <summary>
    /// The ^ and $ anchors force the whole line to match, not just a fragment of it.
    /// </summary>
    [GeneratedRegex(@"^[0-9A-Za-zπ∞≤≥≠±×÷\+\-\*/=\(\)\[\]\{\},\.\s]+$")]
    private static partial Regex SimpleMathLineRegex();
}
