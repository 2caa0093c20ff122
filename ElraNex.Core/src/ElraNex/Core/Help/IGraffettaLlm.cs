using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ElraNex.Core.Help;

/// <summary>
/// A local-LLM backend that streams assistant text for a prompt produced by
/// <see cref="GraffettaPromptBuilder"/>. Inference stays on the device: no
/// prompt text, screen text, or user input leaves the machine.
/// </summary>
/// <remarks>
/// <para>
/// Contract: the returned enumerable yields assistant text as it is
/// generated — typically one token or a few tokens per item — and completes
/// normally when generation finishes. It does not yield the
/// <see cref="GraffettaPrompt.StopSequence"/>; truncating at that sequence is
/// the job of the help worker.
/// </para>
/// <para>
/// Cancellation: the enumerator is asynchronous precisely so that
/// cancelling <paramref name="cancellationToken"/> is observed between
/// tokens. The current Help request is abandonable. Backends must honour
/// the token and end the stream promptly when it fires; cancellation ends
/// the stream, it does not throw.
/// </para>
/// <para>
/// <see cref="WarmUpAsync"/> is not specified to yield any output and must
/// not explain a prompt or a parsed Mathpad state to the user.
/// </para>
/// <para>
/// <b>Implementations belong in the consuming apps, not here.</b> This layer
/// has no knowledge of any inference runtime, and must not gain a dependency
/// on one — ONNX Runtime, llama.cpp, Ollama and the like stay out of
/// ElraNex.Core deliberately. What crosses the seam is the prompt, the
/// streamed text, and nothing else.
/// </para>
/// </remarks>
public interface IGraffettaLlm
{
    /// <summary>
    /// Streams the assistant's reply to
    /// <paramref name="prompt"/>.<see cref="GraffettaPrompt.Context"/>.
    /// </summary>
    IAsyncEnumerable<string> StreamAsync(
        GraffettaPrompt prompt,
        CancellationToken cancellationToken);

    /// <summary>
    /// Warms the backend without explaining a real prompt.
    /// </summary>
    Task WarmUpAsync(CancellationToken cancellationToken);
}
