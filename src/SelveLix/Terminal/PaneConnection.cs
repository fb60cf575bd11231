using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia.Threading;
using SelveLix.Core.Deck;
using SelveLix.Core.Terminal;

namespace SelveLix.Terminal;

/// <summary>
/// One pane wired to one process. Output is read on a thread of its own, batched, and handed
/// to the UI thread; the next batch waits until the page acknowledges the last one. Input is
/// written to the process in order.
/// </summary>
internal sealed class PaneConnection : IDisposable
{
    private Pty? _pty;
    private int _exitCode;

    /// <summary>The child's process id while it runs.</summary>
    public int? ProcessId => _pty?.ProcessId;

    /// <summary>
    /// Starts the child in a pseudo-terminal, reads its output on a thread of its own and
    /// writes its input, for as long as it runs.
    /// </summary>
    public void Start(LaunchCommand command, string directory, int columns, int rows,
        Action<string> sendOutput, Action<int> sendExit)
    {
        // PWD is set to the directory the child starts in, replacing any inherited value.
        var environment = ShellEnvironment.ForPane(command.Environment);
        environment["PWD"] = directory;
        var pty = Pty.Start(command.Executable, command.Arguments, environment, directory, columns, rows);
        _pty = pty;

        // A dedicated background thread, because the read loop blocks both on the stream and on a
        // full channel for the pane's whole life.
        new Thread(() => ReadOutput(pty)) { IsBackground = true, Name = "pane output " + pty.ProcessId }.Start();
        _ = Task.Run(() => WriteInput(pty));
        _ = Task.Run(async () =>
        {
            try
            {
                while (await _output.Reader.WaitToReadAsync(_closed.Token))
                {
                    var batch = new StringBuilder();
                    // The size is checked before each append, so a batch can pass 64 KiB by up to
                    // one chunk.
                    while (batch.Length < 64 * 1024 && _output.Reader.TryRead(out var chunk))
                        batch.Append(chunk);
                    await Dispatcher.UIThread.InvokeAsync(() => sendOutput(batch.ToString()), DispatcherPriority.Normal, _closed.Token);
                    // Waits for Acknowledge, so at most one batch is in flight to the page.
                    await _rendered.WaitAsync(_closed.Token);
                }
                // Reached only after the reader completes the channel and every batch has been
                // delivered, so exit follows the last output.
                await Dispatcher.UIThread.InvokeAsync(() => sendExit(_exitCode), DispatcherPriority.Normal, _closed.Token);
            }
            catch (OperationCanceledException) when (_closed.IsCancellationRequested) { }
        });
    }

    /// <summary>
    /// Bounded at 32 chunks; when full, the reader blocks and stops draining the pty, holding the
    /// child back.
    /// </summary>
    private readonly Channel<string> _output = Channel.CreateBounded<string>(32);
    private readonly Channel<byte[]> _input = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions
    {
        SingleReader = true,
    });
    private readonly CancellationTokenSource _closed = new();
    private readonly SemaphoreSlim _rendered = new(0, 1);

    /// <summary>
    /// Reads the pty on a thread of its own, decoding UTF-8 across reads, and completes the
    /// channel once the child exits.
    /// </summary>
    private void ReadOutput(Pty pty)
    {
        var decoder = new UTF8Encoding(false).GetDecoder();
        var bytes = new byte[16 * 1024];
        // Room for characters completed from bytes the decoder held back from the previous read.
        var chars = new char[bytes.Length + 4];
        try
        {
            int count;
            while ((count = pty.Stream.Read(bytes, 0, bytes.Length)) > 0)
            {
                // flush false keeps a split UTF-8 sequence for the next read instead of emitting a
                // replacement character.
                var length = decoder.GetChars(bytes, 0, count, chars, 0, false);
                if (length > 0)
                    _output.Writer.WriteAsync(new string(chars, 0, length), _closed.Token).AsTask().GetAwaiter().GetResult();
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
        catch (OperationCanceledException) { return; }
        // -1 stands for a child whose exit code never came.
        try { _exitCode = pty.Exit.Wait(TimeSpan.FromSeconds(5)) ? pty.Exit.Result : -1; }
        catch (AggregateException) { _exitCode = -1; }
        _output.Writer.TryComplete();
    }

    private async Task WriteInput(Pty pty)
    {
        try
        {
            await foreach (var bytes in _input.Reader.ReadAllAsync(_closed.Token))
                pty.Stream.Write(bytes);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException) { }
    }

    public void Acknowledge()
    {
        // The semaphore allows one count; a repeated acknowledgement is ignored instead of
        // throwing.
        if (_rendered.CurrentCount == 0) _rendered.Release();
    }

    public void Write(string data)
    {
        // Empty input is dropped; after Dispose the completed channel rejects writes silently.
        if (data.Length > 0) _input.Writer.TryWrite(Encoding.UTF8.GetBytes(data));
    }

    public void Resize(int columns, int rows) => _pty?.Resize(columns, rows);

    public void Dispose()
    {
        // Cancels first so the loops stop, then closes input, then disposes the pty to end a
        // blocked read.
        _closed.Cancel();
        _input.Writer.TryComplete();
        _pty?.Dispose();
    }
}
