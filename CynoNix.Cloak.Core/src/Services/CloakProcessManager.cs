using System.Diagnostics;
using System.Text;
using CynoNix.Cloak.Core.Logging;
using CynoNix.Cloak.Core.Models;
using CynoNix.Cloak.Core.Security;

namespace CynoNix.Cloak.Core.Services;

/// <summary>
/// Launches ck-client.exe, the local Cloak transport that OpenVPN connects through,
/// and ties it to our process with a job object.
///
/// If ck-client exits while we still intend it to be running, the Crashed event fires.
/// </summary>
public sealed class CloakProcessManager : IDisposable
{
    private readonly ILogger _log = new AppLogger("Cloak");
    private readonly ProcessJob _job = new();
    private Process? _process;
    private int _localPort;
    /// <summary>
    /// This is volatile because OnExited runs on a thread-pool thread and must see StopAsync's flag
    /// without a lock.
    /// </summary>
    private volatile bool _stopping;

    public bool IsRunning => _process is { HasExited: false };
    public int LocalPort => _localPort;
    public string ServerIp { get; private set; } = "";

    /// <summary>
    /// True once ck-client has logged that its session is established since this
    /// process started.
    /// </summary>
    public bool SessionEstablished { get; private set; }

    /// <summary>Every line ck-client writes; the UI shows these as the transport log.</summary>
    public event Action<string>? Output;

    /// <summary>Fires when ck-client exits while we still intended it to be running.</summary>
    public event Action<int>? Crashed;

    public async Task<CloakStartResult> StartAsync(CloakClientConfig config, string serverIp, CancellationToken ct)
    {
        if (IsRunning)
        {
            // Any previous instance is stopped first, so its port is released and its config is
            // removed before a new one is allocated.
            await StopAsync().ConfigureAwait(false);
        }

        if (!config.IsUsable(out var problem))
            return new CloakStartResult { Success = false, Message = problem };

        if (!File.Exists(AppPaths.CloakClientExe))
            return new CloakStartResult { Success = false, Message = $"ck-client.exe is missing from {Path.GetDirectoryName(AppPaths.CloakClientExe)}." };

        ServerIp = serverIp;
        // The flag is reset only after validation passes. An early return leaves it true from the
        // last stop, so an old exit event cannot report a crash.
        _stopping = false;
        SessionEstablished = false;
        _localPort = PortAllocator.Allocate();
        // This changes the caller's config object in place.
        config.RemoteHost = serverIp;

        // The config carries the Cloak identity, so only the current user may read it.
        AppPaths.EnsureCreated();
        File.WriteAllText(AppPaths.CloakConfigFile, config.ToJson(), new UTF8Encoding(false));
        // The file is written first and restricted afterwards, so for a short time it has the
        // directory's default permissions.
        FileAcl.RestrictToCurrentUser(AppPaths.CloakConfigFile);

        _log.Info($"Starting ck-client -> {serverIp}:{config.RemotePort}, listening on 127.0.0.1:{_localPort}");

        var startInfo = new ProcessStartInfo
        {
            FileName               = AppPaths.CloakClientExe,
            UseShellExecute        = false,
            CreateNoWindow         = true,
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
            WorkingDirectory       = Path.GetDirectoryName(AppPaths.CloakClientExe),
        };

        // Transport flags: -s is the server, -l the address we listen at for OpenVPN.
        startInfo.ArgumentList.Add("-c");
        startInfo.ArgumentList.Add(AppPaths.CloakConfigFile);
        startInfo.ArgumentList.Add("-s");
        startInfo.ArgumentList.Add(serverIp);
        startInfo.ArgumentList.Add("-l");
        startInfo.ArgumentList.Add(_localPort.ToString());

        try
        {
            _process = Process.Start(startInfo);
            if (_process is null) return Fail("Couldn't start the transport process.");

            // The job ties ck-client to this process, so it should not outlive us.
            _job.Assign(_process);

            _process.OutputDataReceived += (_, e) => Relay(e.Data);
            _process.ErrorDataReceived  += (_, e) => Relay(e.Data);
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();

            _process.EnableRaisingEvents = true;
            // If the process exits before this handler is attached, no Crashed event fires; the
            // listener wait catches that case through HasExited.
            _process.Exited += OnExited;
        }
        catch (Exception ex)
        {
            _log.Error("ck-client failed to launch", ex);
            return Fail("Couldn't start the transport: " + ex.Message);
        }

        // Wait for ck-client to actually be accepting before we let OpenVPN dial it. A cancelled
        // wait stops what was just started before the cancellation is passed on.
        bool ready;
        try { ready = await WaitForListenerAsync(TimeSpan.FromSeconds(15), ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { await StopAsync().ConfigureAwait(false); throw; }
        if (!ready)
        {
            // HasExited is read before StopAsync, because StopAsync disposes the process and
            // clears _process.
            var exited = _process.HasExited;
            await StopAsync().ConfigureAwait(false);
            return Fail(exited
                ? "The transport exited during startup. Check the Cloak UID and public key in Settings."
                : "The transport didn't open its local port in time.");
        }

        _log.Info($"ck-client ready on 127.0.0.1:{_localPort}");
        return new CloakStartResult { Success = true, LocalPort = _localPort };
    }

    private async Task<bool> WaitForListenerAsync(TimeSpan timeout, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            // Cancellation throws; StartAsync stops the process that was just started.
            ct.ThrowIfCancellationRequested();

            if (_process is { HasExited: true })
            {
                _log.Error($"ck-client exited early with code {_process.ExitCode}");
                return false;
            }

            // Each poll takes up to 500 ms plus a 200 ms pause, so a 15-second wait makes roughly
            // 21 or more attempts.
            if (await PortAllocator.IsAcceptingAsync(_localPort, 500, ct).ConfigureAwait(false))
                return true;

            await Task.Delay(200, ct).ConfigureAwait(false);
        }
        return false;
    }

    private void Relay(string? line)
    {
        if (string.IsNullOrWhiteSpace(line)) return;

        // ck-client reports its session with the server as established once the handshake completes.
        if (line.Contains("Session", StringComparison.Ordinal) && line.Contains("established", StringComparison.Ordinal))
        {
            SessionEstablished = true;
        }
        _log.Debug(line);
        Output?.Invoke(line);
    }

    private void OnExited(object? sender, EventArgs e)
    {
        // Exits caused by StopAsync are not crashes.
        if (_stopping) return;

        var code = -1;
        // ExitCode can throw if the process was already disposed; -1 is then reported.
        try { code = _process?.ExitCode ?? -1; } catch { }
        _log.Warn($"ck-client exited unexpectedly (code {code})");
        Crashed?.Invoke(code);
    }

    public async Task StopAsync()
    {
        _stopping = true;

        var proc = _process;
        // _process is cleared before the kill, so IsRunning reads false at once.
        _process = null;

        if (proc is not null)
        {
            try
            {
                proc.Exited -= OnExited;
                if (!proc.HasExited)
                {
                    proc.Kill(entireProcessTree: true);
                    // If the wait times out, the exception is logged and the process is still
                    // disposed.
                    await proc.WaitForExitAsync(new CancellationTokenSource(5000).Token).ConfigureAwait(false);
                }
                _log.Info("ck-client stopped.");
            }
            catch (Exception ex)
            {
                _log.Warn("ck-client shutdown: " + ex.Message);
            }
            finally
            {
                proc.Dispose();
            }
        }

        if (_localPort != 0)
        {
            PortAllocator.Release(_localPort);
            _localPort = 0;
        }

        // The config carries the Cloak identity; don't leave plaintext of it on disk.
        try { File.Delete(AppPaths.CloakConfigFile); } catch { }
    }

    /// <summary>
    /// Kill any ck-client left running by a previous session that crashed hard enough
    /// that we never got the chance to clean up.
    /// </summary>
    public static void KillOrphans()
    {
        var log = new AppLogger("Cloak");
        // This matches every ck-client by name, not only ones this app started.
        foreach (var proc in Process.GetProcessesByName("ck-client"))
        {
            try
            {
                log.Warn($"Killing orphaned ck-client (pid {proc.Id}) from a previous run.");
                proc.Kill(entireProcessTree: true);
                proc.WaitForExit(3000);
            }
            catch { }
            finally { proc.Dispose(); }
        }
    }

    private CloakStartResult Fail(string message) => new() { Success = false, Message = message };

    public void Dispose()
    {
        // This blocks on the async stop; the kill can wait up to 5 seconds.
        StopAsync().GetAwaiter().GetResult();
        _job.Dispose();
    }
}

public sealed class CloakStartResult
{
    public bool Success { get; init; }
    public int LocalPort { get; init; }
    public string Message { get; init; } = "";
}
