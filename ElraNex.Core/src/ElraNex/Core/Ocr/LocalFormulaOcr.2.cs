/*
 * Finds a locally installed formula-recognition command-line tool and runs it on an image to get
 * LaTeX text. TryResolveTool walks a fixed candidate list in order: two executables found on PATH,
 * then python3 or python if it can import the pix2tex module. The first hit supplies the program
 * path and a tool name. RecognizeFileAsync and RecognizeBytesAsync (after writing the bytes to a
 * temp file) both go through InvokeAsync, which resolves the tool again, runs it via
 * RunProcessAsync with arguments from CreateStartInfo, and turns the exit code and captured output
 * into a FormulaOcrResult. ExtractLatex filters loading chatter from that output and picks the
 * line most like LaTeX.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using ElraNex.Core.Localization;

namespace ElraNex.Core.Ocr;

/// <summary>
/// 调用本机已安装的 pix2tex（LaTeX-OCR）命令行工具识别公式图片。
/// 优先尝试：pix2tex → texify → python3/python + pix2tex.cli。
/// </summary>
public static partial class LocalFormulaOcr
{
    public static string InstallHint => CoreLocalizer.T("Ocr.CliInstallHint");

    /// <summary>
    /// Runs the full resolution, so it may start a Python process for each interpreter candidate
    /// found and wait up to three seconds on each.
    /// </summary>
    public static bool IsAvailable()
    {
        return TryResolveTool(out _, out _);
    }

    /// <summary>
    /// The first candidate that resolves wins. An executable only has to exist on disk, while a
    /// Python candidate must also import its module. On failure both outs are set to empty strings,
    /// not null.
    /// </summary>
    public static bool TryResolveTool(out string? fileName, out string? toolName)
    {
        foreach (Candidate candidate in EnumerateCandidates())
        {
            if (candidate.Kind == CandidateKind.Executable)
            {
                string? direct = Resolve(candidate.FileName);
                if (string.IsNullOrEmpty(direct))
                    continue;
                fileName = direct;
                toolName = candidate.ToolName;
                return true;
            }

            if (candidate.Kind != CandidateKind.PythonModule)
                continue;

            string? python = Resolve(candidate.FileName);
            if (string.IsNullOrEmpty(python))
                continue;
            // ModuleName is non-null for every PythonModule candidate that EnumerateCandidates
            // yields.
            if (!HasModule(python, candidate.ModuleName!))
                continue;

            fileName = python;
            toolName = candidate.ToolName;
            return true;
        }

        fileName = string.Empty;
        toolName = string.Empty;
        return false;
    }

    /// <summary>识别本地图片文件（通常是公式截图）。</summary>
    public static Task<FormulaOcrResult> RecognizeFileAsync(string imagePath, CancellationToken cancellationToken = default)
    {
        // A null or blank path throws, but a missing file becomes a failed result. deleteAfter is
        // false, so the caller's file is left in place.
        ArgumentException.ThrowIfNullOrWhiteSpace(imagePath);
        if (!File.Exists(imagePath))
            return Task.FromResult(FormulaOcrResult.Fail(CoreLocalizer.Tf("Ocr.FileNotFound", imagePath)));

        return InvokeAsync(imagePath, deleteAfter: false, cancellationToken);
    }

    public static async Task<FormulaOcrResult> RecognizeBytesAsync(
        byte[] imageBytes,
        string extension = ".png",
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(imageBytes);
        if (imageBytes.Length == 0)
            return FormulaOcrResult.Fail(CoreLocalizer.T("Ocr.EmptyImage"));

        // Normalizes the extension: null or blank becomes ".png", and "jpg" becomes ".jpg".
        string ext = string.IsNullOrWhiteSpace(extension) ? ".png" : extension;
        if (!ext.StartsWith('.'))
            ext = "." + ext;

        // The "N" GUID format gives 32 hex digits with no dashes, so concurrent calls write to
        // distinct temp files.
        string tempPath = Path.Combine(Path.GetTempPath(), $"elranex-ocr-{Guid.NewGuid():N}{ext}");
        await File.WriteAllBytesAsync(tempPath, imageBytes, cancellationToken).ConfigureAwait(false);
        return await InvokeAsync(tempPath, deleteAfter: true, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<FormulaOcrResult> InvokeAsync(string imagePath, bool deleteAfter, CancellationToken cancellationToken)
    {
        // Resolution runs on every call, so a tool installed while the program runs is picked up
        // on the next call.
        if (!TryResolveTool(out var exe, out var toolName))
            return FormulaOcrResult.Unavailable(InstallHint);

        try
        {
            (int exitCode, string standardOutput, string standardError) = await RunProcessAsync(
                exe!,
                toolName!,
                imagePath,
                cancellationToken).ConfigureAwait(false);

            // A cancellation during the wait surfaces as OperationCanceledException, which the
            // catch filter lets through to the caller. This check covers a token cancelled after
            // the process has already exited.
            if (cancellationToken.IsCancellationRequested)
                return FormulaOcrResult.Fail(CoreLocalizer.T("Ocr.Cancelled"), toolName);

            string? latex = ExtractLatex(standardOutput);
            // Standard error is searched only when standard output gives nothing usable and the
            // tool exited with code 0.
            if (string.IsNullOrWhiteSpace(latex) && exitCode == 0)
                latex = ExtractLatex(standardError);

            // A nonzero exit still counts as success if standard output held usable LaTeX. For the
            // error detail, standard error is preferred over standard output, and it is cut to 280
            // characters.
            if (exitCode != 0 && string.IsNullOrWhiteSpace(latex))
            {
                string detail = string.IsNullOrWhiteSpace(standardError) ? standardOutput : standardError;
                detail = TrimForMessage(detail.Trim(), 280);
                return FormulaOcrResult.Fail(
                    string.IsNullOrWhiteSpace(detail)
                        ? CoreLocalizer.Tf("Ocr.FailedExit", exitCode)
                        : CoreLocalizer.Tf("Ocr.FailedExitDetail", exitCode, detail),
                    toolName);
            }

            // The tool exited cleanly but nothing was extracted. This is reported with Empty
            // status, which is distinct from Fail.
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
            // Start failures and other errors become a Fail result that carries the tool name.
            return FormulaOcrResult.Fail(CoreLocalizer.Tf("Ocr.CliFailed", ex.Message), toolName);
        }
        finally
        {
            // Failures while deleting the image are swallowed so that cleanup cannot replace the
            // result already produced.
            if (deleteAfter)
            {
                try
                {
                    if (File.Exists(imagePath))
                        File.Delete(imagePath);
                }
                catch
                {
                }
            }
        }
    }

    private static async Task<(int ExitCode, string StandardOutput, string StandardError)> RunProcessAsync(
        string fileName,
        string toolName,
        string imagePath,
        CancellationToken cancellationToken)
    {
        var psi = CreateStartInfo(fileName, toolName, imagePath);
        using var process = new Process { StartInfo = psi };
        var standardOutput = new StringBuilder();
        var standardError = new StringBuilder();

        // The handlers run as lines arrive. A null Data value marks the end of the stream and is
        // skipped.
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data is not null)
                standardOutput.AppendLine(e.Data);
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is not null)
                standardError.AppendLine(e.Data);
        };

        if (!process.Start())
            throw new InvalidOperationException(CoreLocalizer.Tf("Ocr.CannotStartTool", toolName));

        // These calls must come after Start. Reading both pipes asynchronously keeps the child
        // from blocking when one pipe's buffer fills.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        try
        {
            // On cancellation the whole process tree is killed and the exception is rethrown.
            // Errors raised by Kill are ignored.
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try
            {
                if (!process.HasExited) process.Kill(entireProcessTree: true);
            }
            catch
            {
            }

            throw;
        }

        return (process.ExitCode, standardOutput.ToString(), standardError.ToString());
    }

    private static ProcessStartInfo CreateStartInfo(string fileName, string toolName, string imagePath)
    {
        var psi = new ProcessStartInfo
        {
            FileName = fileName,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // Module mode builds "python -m pix2tex.cli <image>". The texify branch and the fallback
        // for pix2tex both pass only the image path.
        if (string.Equals(toolName, "pix2tex-module", StringComparison.Ordinal))
        {
            psi.ArgumentList.Add("-m");
            psi.ArgumentList.Add("pix2tex.cli");
            psi.ArgumentList.Add(imagePath);
            return psi;
        }

        if (string.Equals(toolName, "texify", StringComparison.Ordinal))
        {
            psi.ArgumentList.Add(imagePath);
            return psi;
        }

        psi.ArgumentList.Add(imagePath);
        return psi;
    }

    private static IEnumerable<Candidate> EnumerateCandidates()
    {
        // Yield order sets preference. ToolName values later select the argument layout in
        // CreateStartInfo.
        yield return new Candidate("pix2tex", "pix2tex", CandidateKind.Executable, null);
        yield return new Candidate("texify", "texify", CandidateKind.Executable, null);
        yield return new Candidate("python3", "pix2tex-module", CandidateKind.PythonModule, "pix2tex");
        yield return new Candidate("python", "pix2tex-module", CandidateKind.PythonModule, "pix2tex");
    }

    private static bool HasModule(string pythonPath, string module)
    {
        try
        {
            // Asks the interpreter whether the module can be found without importing it. The
            // script exits 0 if it is found and 1 if not. The module name is placed inside quotes
            // in the script text.
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = pythonPath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                ArgumentList = { "-c", $"import importlib.util,sys; sys.exit(0 if importlib.util.find_spec('{module}') else 1)" }
            });
            if (process is null) return false;
            // A three-second limit applies. On timeout the process is killed and the module is
            // reported as absent. Any exception also yields false.
            if (!process.WaitForExit(3000))
            {
                try { process.Kill(entireProcessTree: true); } catch { }
                return false;
            }
            return process.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    private static string? Resolve(string executable)
    {
        // A rooted path that exists is returned as is. Otherwise PATH entries are tried in order
        // and the first existing file wins. No extension is appended, so only an exact file name
        // matches, and directories that throw are skipped.
        if (Path.IsPathRooted(executable) && File.Exists(executable))
            return executable;

        string pathValue = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        foreach (string directory in pathValue.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                string candidate = Path.Combine(directory, executable);
                if (File.Exists(candidate))
                    return candidate;
            }
            catch
            {
            }
        }

        return null;
    }

    /// <summary>从控制台输出中挑出最像 LaTeX 的部分（CLI 可能打加载提示输出到 stdout 的前几行）。</summary>
    public static string? ExtractLatex(string? output)
    {
        // Splits on CR and LF, trims each line, and drops noise lines. It then scans backwards for
        // the last line that looks like LaTeX and falls back to the last remaining line. Example:
        // "Loading checkpoint...\nPredicted LaTeX: x^{2}" drops the first line, matches the second
        // on '^', and returns "x^{2}".
        if (string.IsNullOrWhiteSpace(output)) return null;
        List<string> lines = output
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => !IsNoiseLine(line))
            .ToList();
        if (lines.Count == 0) return null;

        for (int i = lines.Count - 1; i >= 0; i--)
        {
            if (LooksLikeLatex(lines[i]))
                return StripLabel(lines[i]);
        }

        return StripLabel(lines[^1]);
    }

    /// <summary>
    /// Matching is done on a lowercase copy, so any line containing "warning" in any case is
    /// dropped. Lines that mention torch are kept only if they also look like LaTeX.
    /// </summary>
    private static bool IsNoiseLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return true;
        string lower = line.ToLowerInvariant();
        return lower.Contains("downloading", StringComparison.Ordinal) ||
               lower.Contains("loading checkpoint", StringComparison.Ordinal) ||
               lower.Contains("warning", StringComparison.Ordinal) ||
               lower.StartsWith("info:", StringComparison.Ordinal) ||
               (lower.Contains("torch", StringComparison.Ordinal) && !LooksLikeLatex(line));
    }

    private static bool LooksLikeLatex(string line)
    {
        // Any backslash, caret, underscore or opening brace is enough. Otherwise the whole line
        // must consist of ASCII letters, digits, the listed math symbols, brackets, basic
        // punctuation and whitespace. So "a+b=c" passes and "x → y" does not.
        if (line.Contains('\\') || line.Contains('^') || line.Contains('_') || line.Contains('{'))
            return true;
        return LatexHintRegex().IsMatch(line);
    }

    /// <summary>
    /// Because the comparison ignores case, the two prefixes behave alike. Backticks are then
    /// removed from both ends.
    /// </summary>
    private static string StripLabel(string line)
    {
        string trimmed = line.Trim();
        const string prefix1 = "Predicted LaTeX:";
        const string prefix2 = "Predicted Latex:";
        if (trimmed.StartsWith(prefix1, StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed[prefix1.Length..].Trim();
        else if (trimmed.StartsWith(prefix2, StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed[prefix2.Length..].Trim();
        return trimmed.Trim('`');
    }

    private static string TrimForMessage(string text, int maxLength)
    {
        // With maxLength 280, a 300-character text becomes its first 280 characters followed by
        // "…".
        return text.Length <= maxLength ? text : text[..maxLength] + "…";
    }

    /// <summary>
    /// The pattern is anchored at both ends, so every character of the line must be in the set.
    /// </summary>
    [GeneratedRegex(@"^[0-9A-Za-zπ∞≤≥≠±×÷\+\-\*/=\(\)\[\]\{\},\.\s]+$")]
    private static partial Regex LatexHintRegex();

    private enum CandidateKind
    {
        Executable,
        PythonModule
    }

    /// <summary>
    /// FileName is the program looked up on disk. ToolName picks the argument layout and is
    /// reported in results. ModuleName is set only for PythonModule candidates.
    /// </summary>
    private readonly record struct Candidate(
        string FileName,
        string ToolName,
        CandidateKind Kind,
        string? ModuleName);
}
