/*
 * Runs an OpenSSH client process for one session and connects its output to a terminal buffer and
 * its input to the caller. ConnectAsync builds arguments with SshArgumentBuilder, then starts ssh
 * under a ConPtyHelper pseudoconsole when the OS supports one, or with redirected standard streams
 * otherwise, and starts background read loops. Every chunk read passes through
 * ProcessIncomingBytes, which feeds the ANSI parser and buffer, scans early output for host-key
 * prompts and raises OutputReceived. SendInputBytesAsync writes to whichever input channel is
 * active, DisconnectAsync tears everything down, and all status changes go through UpdateStatus.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ZalveBex.Core.Events;
using ZalveBex.Core.Interfaces;
using ZalveBex.Core.Logging;
using ZalveBex.Core.Models;
using ZalveBex.Terminal;

namespace ZalveBex.SSH;

/// <summary>
/// Implements an active SSH connection using a native system OpenSSH (ssh.exe) child process.
/// Establishes a ConPTY pseudoconsole pipes, feeds remote packets into the ANSI parser and the
/// TerminalBuffer, checks output SSH host public fingerprints, and relays user input keys back.
/// </summary>
public class OpenSshSession : ISshSession, IDisposable
{
    private readonly AppSettings? _appSettings;
    private readonly IAppLogger? _logger;
    private readonly AnsiEscapeParser _parser;
    /// <summary>
    /// After ConnectAsync at most one of _pty and _pipeProcess is set, and which one tells the
    /// other methods which mode is active.
    /// </summary>
    private ConPtyHelper? _pty;
    private Process? _pipeProcess;
    private StreamWriter? _pipeStdin;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// In pipe mode this is the combined task of the stdout and stderr loops, so awaiting it waits
    /// for both.
    /// </summary>
    private Task? _readTask;
    private readonly TerminalBuffer _buffer;
    /// <summary>
    /// Singleline lets the match span line breaks; group 1 is the quoted host and group 2 the
    /// SHA256 fingerprint, and only the fingerprint is used.
    /// </summary>
    private static readonly Regex HostKeyChallengeRegex = new Regex(
        @"The authenticity of host '([^']+)' can't be established\..*?(?:ED25519|RSA|ECDSA|DSA) key fingerprint is (SHA256:[A-Za-z0-9+/=]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// Matches the changed-host-key warning; its single group is the fingerprint the server
    /// presented.
    /// </summary>
    private static readonly Regex HostKeyMismatchRegex = new Regex(
        @"WARNING: REMOTE HOST IDENTIFICATION HAS CHANGED!.*?(?:ED25519|RSA|ECDSA|DSA) key (?:fingerprint|sent by the remote host) is\s*(SHA256:[A-Za-z0-9+/=]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

    public string Id { get; }
    public SshSessionConfig Config { get; }
    public ConnectionStatus Status { get; private set; } = ConnectionStatus.Disconnected;
    public DateTime? ConnectedAtUtc { get; private set; }
    public TerminalBuffer Buffer => _buffer;
    public AnsiEscapeParser Parser => _parser;

    public event EventHandler<SessionStateChangedEventArgs>? StateChanged;
    public event EventHandler<TerminalDataEventArgs>? OutputReceived;
    public event EventHandler<HostKeyChallengeEventArgs>? HostKeyChallengeReceived;

    public int TerminalColumns { get; private set; } = 80;
    public int TerminalRows { get; private set; } = 24;

    public OpenSshSession(SshSessionConfig config, AppSettings? appSettings = null, IAppLogger? logger = null)
    {
        Id = config.Id;
        Config = config;
        _appSettings = appSettings;
        _logger = logger;
        // Scrollback falls back to 10000 lines when the session has no terminal settings.
        _buffer = new TerminalBuffer(TerminalColumns, TerminalRows, config.TerminalSettings?.ScrollbackLines ?? 10000);
        _parser = new AnsiEscapeParser();
    }

    private readonly StringBuilder _initialHandshakeBuffer = new StringBuilder();
    /// <summary>
    /// Once set, the handshake text scan is skipped for every later chunk.
    /// </summary>
    private bool _handshakeCompleted = false;

    /// <summary>
    /// Launches the OpenSSH process and binds output reader threads.
    /// </summary>
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // Error and Disconnected both allow a new attempt; only an attempt in progress or an open
        // connection makes this a no-op.
        if (Status == ConnectionStatus.Connecting || Status == ConnectionStatus.Connected) return;

        UpdateStatus(ConnectionStatus.Connecting, "Initializing SSH connection...");
        // What a dropped or failed earlier start left behind is released before it is replaced.
        _cts?.Dispose();
        _pty?.Dispose();
        _pipeProcess?.Dispose();
        _pty = null;
        _pipeProcess = null;
        // Linked so either the caller's token or DisconnectAsync's Cancel stops the read loops,
        // though they only check it between reads.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        try
        {
            var argsList = SshArgumentBuilder.BuildArguments(Config, _appSettings);
            // A configured binary path is used only if the file exists; otherwise the Windows
            // system OpenSSH location is used.
            string sshPath = !string.IsNullOrWhiteSpace(_appSettings?.OpenSshBinaryPath) && File.Exists(_appSettings.OpenSshBinaryPath)
                ? _appSettings.OpenSshBinaryPath
                : @"C:\Windows\System32\OpenSSH\ssh.exe";

            string commandLine = $"\"{sshPath}\" {SshArgumentBuilder.ToCommandLineString(argsList)}";

            if (ConPtyHelper.IsConPtySupported())
            {
                _pty = new ConPtyHelper();
                _pty.Start(commandLine, TerminalColumns, TerminalRows, Config.DefaultWorkingDirectory);

                // The loop blocks in Read on a thread-pool thread and ends when the output pipe
                // closes or the stream is disposed.
                _readTask = Task.Run(() => ReadPtyOutputLoop(_pty.OutputReader!, _cts.Token));
            }
            else
            {
                var psi = new ProcessStartInfo
                {
                    FileName = sshPath,
                    Arguments = SshArgumentBuilder.ToCommandLineString(argsList),
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8
                };

                _pipeProcess = Process.Start(psi);
                if (_pipeProcess == null)
                {
                    throw new InvalidOperationException("Failed to launch OpenSSH process.");
                }

                _pipeStdin = _pipeProcess.StandardInput;

                // ssh writes its prompts and warnings to stderr, so both streams feed the terminal.
                var stderrTask = Task.Run(() => ReadStandardPipeOutputLoop(_pipeProcess, _pipeProcess.StandardError.BaseStream, _cts.Token));
                // Two loops share the parser and buffer in this mode, which is why
                // ReadStandardPipeOutputLoop locks _buffer.
                _readTask = Task.WhenAll(Task.Run(() => ReadStandardPipeOutputLoop(_pipeProcess, _pipeProcess.StandardOutput.BaseStream, _cts.Token)), stderrTask);
            }

            // Connected is set as soon as the process starts, before ssh has authenticated;
            // host-key and password prompts arrive later through the read loops.
            ConnectedAtUtc = DateTime.UtcNow;
            UpdateStatus(ConnectionStatus.Connected, "Connected to host");
        }
        catch (Exception ex)
        {
            _logger?.LogError($"Connection failed for {Config.Host}: {ex.Message}", ex);
            // Listeners see Error, and the exception is rethrown to the caller.
            UpdateStatus(ConnectionStatus.Error, ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Continuously reads pseudoconsole PTY output pipes and feeds packets into local terminals.
    /// </summary>
    private void ReadPtyOutputLoop(FileStream reader, CancellationToken token)
    {
        byte[] buffer = new byte[8192];
        try
        {
            while (!token.IsCancellationRequested)
            {
                int count = reader.Read(buffer, 0, buffer.Length);
                // A zero-byte read means end of stream, reached once the pseudoconsole or ssh is
                // gone.
                if (count <= 0)
                {
                    break;
                }

                ProcessIncomingBytes(buffer, count);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger?.LogDebug($"PTY reader loop terminated: {ex.Message}");
        }
        finally
        {
            // Only a loop ending while Connected reports a remote close; after DisconnectAsync the
            // status is already Disconnected, so no second event is raised.
            if (Status == ConnectionStatus.Connected)
            {
                UpdateStatus(ConnectionStatus.Disconnected, "Remote host closed connection.");
            }
        }
    }

    /// <summary>
    /// Continuously reads standard process output redirections and feeds packets into local terminals.
    /// </summary>
    private void ReadStandardPipeOutputLoop(Process process, Stream stdStream, CancellationToken token)
    {
        byte[] buffer = new byte[8192];
        try
        {
            // Reads until end of stream, so what a quickly exiting ssh printed is still shown.
            while (!token.IsCancellationRequested)
            {
                int count = stdStream.Read(buffer, 0, buffer.Length);
                if (count <= 0)
                {
                    break;
                }

                // Stdout and stderr loops run at the same time, and this lock keeps their chunks
                // from interleaving inside the parser and buffer.
                lock (_buffer)
                {
                    ProcessIncomingBytes(buffer, count);
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger?.LogDebug($"Standard pipe reader loop terminated: {ex.Message}");
        }
        finally
        {
            if (Status == ConnectionStatus.Connected)
            {
                UpdateStatus(ConnectionStatus.Disconnected, "Process exited.");
            }
        }
    }

    /// <summary>
    /// Parses VT100 sequences, writes data into the ANSI buffers, and checks host fingerprints.
    /// </summary>
    private void ProcessIncomingBytes(byte[] data, int length)
    {
        // The read buffer is reused by the next Read, so a private copy is parsed and handed to
        // OutputReceived subscribers, who may keep it.
        var chunk = new byte[length];
        Array.Copy(data, chunk, length);

        _parser.ProcessBytes(chunk, length, _buffer);

        if (!_handshakeCompleted)
        {
            string textChunk = Encoding.UTF8.GetString(chunk);
            _initialHandshakeBuffer.Append(textChunk);
            string bufferedText = _initialHandshakeBuffer.ToString();

            // Clear initial handshake buffer if it exceeds 8KB without a prompt
            if (bufferedText.Length > 8192)
            {
                // bufferedText still holds the full text, so this chunk's matches below still run;
                // only the next chunk starts from an empty buffer.
                _initialHandshakeBuffer.Clear();
            }

            // The mismatch warning is checked first, so when both patterns match the event reports
            // isMismatch true.
            var mismatchMatch = HostKeyMismatchRegex.Match(bufferedText);
            if (mismatchMatch.Success)
            {
                _handshakeCompleted = true;
                string fingerprint = mismatchMatch.Groups[1].Value;
                // Neither pattern captures the key type, so "UNKNOWN" is passed; host and port
                // come from Config, not from the text.
                var args = new HostKeyChallengeEventArgs(Config.Host, Config.Port, "UNKNOWN", fingerprint, isMismatch: true);
                HostKeyChallengeReceived?.Invoke(this, args);
            }
            else
            {
                var challengeMatch = HostKeyChallengeRegex.Match(bufferedText);
                if (challengeMatch.Success)
                {
                    _handshakeCompleted = true;
                    string fingerprint = challengeMatch.Groups[2].Value;
                    var args = new HostKeyChallengeEventArgs(Config.Host, Config.Port, "UNKNOWN", fingerprint, isMismatch: false);
                    HostKeyChallengeReceived?.Invoke(this, args);
                }
            }

            // Detect shell prompt completion to close initial handshake buffering safely
            if (bufferedText.Contains("Last login:") || bufferedText.Contains("$ ") || bufferedText.Contains("# "))
            {
                // Any occurrence of these substrings ends the scan, wherever it appears in the
                // text, and the buffer is cleared so it stops growing.
                _handshakeCompleted = true;
                _initialHandshakeBuffer.Clear();
            }
        }

        // Raised on the reader thread for every chunk, after the buffer has been updated.
        OutputReceived?.Invoke(this, new TerminalDataEventArgs(chunk));
    }

    /// <summary>
    /// Writes string input text to the remote standard console stream.
    /// </summary>
    public async Task SendInputAsync(string text)
    {
        byte[] data = Encoding.UTF8.GetBytes(text);
        await SendInputBytesAsync(data);
    }

    /// <summary>
    /// Writes raw binary keyboard input commands to remote session stdin streams.
    /// </summary>
    public async Task SendInputBytesAsync(byte[] data)
    {
        // Input is dropped without error unless the session is Connected.
        if (Status != ConnectionStatus.Connected) return;

        try
        {
            if (_pty?.InputWriter is FileStream writer)
            {
                await writer.WriteAsync(data, 0, data.Length);
                // Flushed on every call so each keystroke reaches ssh at once.
                await writer.FlushAsync();
            }
            else if (_pipeStdin != null)
            {
                await _pipeStdin.BaseStream.WriteAsync(data, 0, data.Length);
                await _pipeStdin.BaseStream.FlushAsync();
            }
        }
        catch (Exception ex)
        {
            // Write failures are logged and not rethrown, so callers never see them.
            _logger?.LogError($"Error writing to SSH session: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Resizes pseudoconsole rectangle metrics dynamically.
    /// </summary>
    public Task ResizeTerminalAsync(int columns, int rows)
    {
        // Sizes are clamped to at least 10 columns and 5 rows; a request for 4 by 2 becomes 10 by
        // 5.
        TerminalColumns = Math.Max(10, columns);
        TerminalRows = Math.Max(5, rows);
        _buffer.Resize(TerminalColumns, TerminalRows);

        // In pipe mode only the local buffer changes, as there is no pseudoconsole to resize.
        if (_pty != null)
        {
            _pty.Resize(TerminalColumns, TerminalRows);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Disconnects session pipes and terminates the remote child process.
    /// </summary>
    public async Task DisconnectAsync()
    {
        // After a remote close the status is already Disconnected, but the handles are still
        // released.
        if (Status == ConnectionStatus.Disconnected && _pty == null && _pipeProcess == null) return;

        // Status changes before teardown so the read loops' finally blocks find it no longer
        // Connected.
        UpdateStatus(ConnectionStatus.Disconnected, "Disconnected by user.");
        _cts?.Cancel();

        try
        {
            if (_pty != null)
            {
                // Disposing the pseudoconsole closes the output pipe, which ends the blocking Read
                // in ReadPtyOutputLoop.
                _pty.Dispose();
                _pty = null;
            }

            if (_pipeProcess != null)
            {
                // Kill(true) stops ssh together with any child processes it started.
                if (!_pipeProcess.HasExited) _pipeProcess.Kill(true);
                _pipeProcess.Dispose();
                _pipeProcess = null;
            }
        }
        catch { }

        if (_readTask != null)
        {
            try
            {
                // Waiting for the loops means no chunk is processed after this returns; their
                // exceptions are ignored.
                await _readTask.ConfigureAwait(false);
            }
            catch { }
        }
    }

    private void UpdateStatus(ConnectionStatus newStatus, string? message = null)
    {
        // Repeating the current status raises no event; the event fires on whichever thread made
        // the change.
        if (Status == newStatus) return;
        var old = Status;
        Status = newStatus;
        StateChanged?.Invoke(this, new SessionStateChangedEventArgs(Id, old, newStatus, message));
    }

    public void Dispose()
    {
        // Blocks the calling thread until the disconnect completes.
        DisconnectAsync().GetAwaiter().GetResult();
        _cts?.Dispose();
    }
}
