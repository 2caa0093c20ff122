/*
 * Starts a Python script as a fake Ollama server on a free loopback port and points the app's
 * base-address variable at it. It restores that variable and stops the process afterwards. Through
 * OllamaCollection, xUnit creates one instance for all tests in the collection and runs those
 * tests one after another. This matters because the variable is process-wide.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using ElraNex.Core.Ocr;
using Xunit;

namespace ElraNex.Tests.Help;

/// <summary>
/// Runs stubs/ollama/ollama_standin.py on a free loopback port and points the app's Ollama setting
/// (<see cref="OllamaFormulaOcr.BaseAddressVariable"/>) at it for the tests of the collection.
/// </summary>
public sealed class OllamaStandIn : IAsyncLifetime
{
    private Process? server;
    private string? previousAddress;

    public Uri Address { get; private set; } = null!;

    public async ValueTask InitializeAsync()
    {
        // The port comes from FreePort, which releases it before python3 binds it. Another process
        // could take it in between.
        int port = FreePort();
        var info = new ProcessStartInfo("python3") { UseShellExecute = false, RedirectStandardOutput = true };
        info.ArgumentList.Add(FindScript());
        info.ArgumentList.Add("--port");
        info.ArgumentList.Add(port.ToString());
        server = Process.Start(info)!;
        Address = new Uri($"http://127.0.0.1:{port}/");
        // The earlier value is saved so DisposeAsync can restore it.
        previousAddress = Environment.GetEnvironmentVariable(OllamaFormulaOcr.BaseAddressVariable);
        Environment.SetEnvironmentVariable(OllamaFormulaOcr.BaseAddressVariable, Address.ToString());

        using var http = new HttpClient();
        // Polls the version endpoint up to 100 times, 100 ms apart, which is about ten seconds. A
        // refused connection means the script is not listening yet. Any other failure, such as an
        // error status, escapes from the loop.
        for (int attempt = 0; attempt < 100; attempt++)
        {
            try
            {
                (await http.GetAsync(new Uri(Address, "api/version"))).EnsureSuccessStatusCode();
                return;
            }
            catch (HttpRequestException)
            {
                await Task.Delay(100);
            }
        }
        throw new InvalidOperationException("The Ollama stand-in did not start.");
    }

    public ValueTask DisposeAsync()
    {
        Environment.SetEnvironmentVariable(OllamaFormulaOcr.BaseAddressVariable, previousAddress);
        // Kills the whole process tree in case the script started children.
        if (server is { HasExited: false })
            server.Kill(entireProcessTree: true);
        server?.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>A loopback port nothing listens on (free when asked).</summary>
    public static int FreePort()
    {
        // Binding to port 0 makes the operating system pick an unused port. The listener is
        // stopped at once, so the port is only reported, not held.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string FindScript()
    {
        // Walks up from the build output folder to the first ancestor that contains the script.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            string script = Path.Combine(dir.FullName, "stubs", "ollama", "ollama_standin.py");
            if (File.Exists(script))
                return script;
        }
        throw new FileNotFoundException("stubs/ollama/ollama_standin.py");
    }
}

/// <summary>
/// Tests marked with this collection name share one OllamaStandIn.
/// </summary>
[CollectionDefinition(Name)]
public sealed class OllamaCollection : ICollectionFixture<OllamaStandIn>
{
    public const string Name = "Ollama stand-in";
}
