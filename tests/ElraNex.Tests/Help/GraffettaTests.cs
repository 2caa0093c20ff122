/*
 * Tests for the manual help assistant. They cover picking a manual and answer language for a
 * question, retrieving a matching section, giving the not-found answer to out-of-scope questions
 * without streaming from the model, pulling a missing model only with consent, and ending a
 * cancelled reply with no output.
 */
using ElraNex.Core.Help;
using ElraNex.Core.Ocr;
using Xunit;

namespace ElraNex.Tests.Help;

/// <summary>
/// Tests in one xUnit collection never run in parallel with each other.
/// </summary>
[Collection(OllamaCollection.Name)]
public class GraffettaTests
{
    /// <summary>
    /// Passed as the fallback answer text; the out-of-scope test expects it returned unchanged.
    /// </summary>
    private const string NotFound = "This is not in the manual.";

    [Fact]
    public async Task An_italian_question_finds_the_english_section_through_the_glossary()
    {
        const string question = "come salvo il documento?";
        // The English manual is requested, yet the test expects Italian back, taken from the
        // question.
        var (manual, language) = GraffettaService.Instance!.Select("en", question);

        // Asks for at most one section, so Assert.Single checks that exactly one came back.
        var retrieved = await manual.Retriever.RetrieveAsync(question, language, null, 1, TestContext.Current.CancellationToken);

        Assert.Equal("it", language);
        Assert.StartsWith("5-documents", Assert.Single(retrieved).Section.Id);
    }

    [Theory]
    [InlineData("Solve x^2 - 5x + 6 = 0 for me")]
    [InlineData("What is the capital of France?")]
    public async Task Solve_this_and_out_of_scope_questions_get_the_not_found_answer_without_a_model_call(string question)
    {
        var (manual, language) = GraffettaService.Instance!.Select("en", question);
        var llm = new CountingLlm();

        // The identity lambdas return each key unchanged; a call count of zero afterwards shows
        // the not-found answer came without any StreamAsync call.
        var answer = await llm.AskAsync(manual, language, key => key, key => key, question, NotFound,
            TestContext.Current.CancellationToken);

        Assert.True(answer.NotFound);
        Assert.Equal(NotFound, answer.Text);
        Assert.Equal(0, llm.Calls);
    }

    [Fact]
    public async Task The_runtime_pulls_a_missing_model_only_with_consent()
    {
        var runtime = new OllamaRuntime("standin-test-model:1b");

        // Refusing consent must end in DownloadDeclined, not a pull.
        var declined = await runtime.EnsureReadyAllowingInstallAsync(_ => Task.FromResult(false), null, TestContext.Current.CancellationToken);
        Assert.Equal(OllamaRuntimeFailure.DownloadDeclined, declined.Failure);

        var asked = new List<OllamaDownloadNeed>();
        var pulled = await runtime.EnsureReadyAllowingInstallAsync(need => { asked.Add(need); return Task.FromResult(true); },
            null, TestContext.Current.CancellationToken);
        Assert.True(pulled.IsReady, pulled.Message);
        // The consent callback must be asked exactly once, and only about the model.
        Assert.Equal([OllamaDownloadNeed.ModelOnly], asked);

        // No callback is given here, yet the test expects the runtime to be ready, since the model
        // was just pulled.
        var again = await runtime.EnsureReadyAllowingInstallAsync(null, null, TestContext.Current.CancellationToken);
        Assert.True(again.IsReady);
    }

    [Fact]
    public async Task A_cancelled_reply_ends_quietly()
    {
        using var cancel = new CancellationTokenSource();
        // The token is cancelled before streaming starts, so the loop must end with no tokens and
        // no exception.
        cancel.Cancel();
        var tokens = new List<string>();

        await foreach (var token in new OllamaGraffettaLlm().StreamAsync(new GraffettaPrompt("Answer briefly.", "How do I save?"), cancel.Token))
            tokens.Add(token);

        Assert.Empty(tokens);
    }

    private sealed class CountingLlm : IGraffettaLlm
    {
        public int Calls { get; private set; }

        public async IAsyncEnumerable<string> StreamAsync(GraffettaPrompt prompt,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Runs on the first MoveNextAsync, so Calls counts streams actually started, not
            // enumerables created.
            Calls++;
            await Task.CompletedTask;
            yield return "an answer";
        }

        public Task WarmUpAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
