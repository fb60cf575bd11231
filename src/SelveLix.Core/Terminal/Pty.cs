using System.Runtime.InteropServices;
using Porta.Pty;

namespace SelveLix.Core.Terminal;

/// <summary>A child process running in a pseudo-terminal: its output is read from Stream and its input written to it.</summary>
public sealed class Pty : IDisposable
{
    private readonly IPtyConnection _connection;
    private readonly TaskCompletionSource<int> _exit = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _disposed;

    private Pty(IPtyConnection connection)
    {
        _connection = connection;
        Stream = new Duplex(connection.ReaderStream, connection.WriterStream);
        // The library leaves output processing off, so a line feed would not return the cursor:
        // OPOST and ONLCR are turned on as a terminal has them.
        var termios = new byte[64];
        if (tcgetattr(Descriptor, termios) == 0)
        {
            BitConverter.TryWriteBytes(termios.AsSpan(4), BitConverter.ToUInt32(termios, 4) | OPOST | ONLCR);
            tcsetattr(Descriptor, 0, termios);
        }
        connection.ProcessExited += (_, e) => _exit.TrySetResult(e.ExitCode);
        // A child that ended before the handler was attached is caught here.
        if (connection.WaitForExit(0)) _exit.TrySetResult(connection.ExitCode);
    }

    public Stream Stream { get; }
    public int ProcessId => _connection.Pid;
    public Task<int> Exit => _exit.Task;

    /// <summary>Starts the executable with exactly the given environment, arguments passed as they are.</summary>
    public static Pty Start(string executable, IReadOnlyList<string> arguments, IReadOnlyDictionary<string, string> environment,
        string directory, int columns, int rows)
    {
        // The library only adds to this process's own environment, so env -i starts the child
        // with exactly the given variables; env then becomes the executable under the same id.
        List<string> command = ["-i", .. environment.Select(pair => pair.Key + "=" + pair.Value), executable, .. arguments];
        var options = new PtyOptions
        {
            App = "/usr/bin/env", CommandLine = [.. command], Environment = new Dictionary<string, string>(),
            Cwd = directory, Cols = columns, Rows = rows,
        };
        // Run off the caller's synchronization context, so waiting here cannot deadlock the UI thread.
        return new Pty(Task.Run(() => PtyProvider.SpawnAsync(options, CancellationToken.None)).GetAwaiter().GetResult());
    }

    /// <summary>Does nothing once disposed, since the descriptor's number may belong to another file by then.</summary>
    public void Resize(int columns, int rows)
    {
        if (Volatile.Read(ref _disposed) == 0) _connection.Resize(columns, rows);
    }

    /// <summary>Hangs up the child and closes the terminal, which ends a blocked read.</summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // The library's streams do not own the terminal's descriptor, so it is closed here.
        int descriptor = Descriptor;
        _connection.Dispose();
        close(descriptor);
    }

    private int Descriptor => (int)((FileStream)_connection.ReaderStream).SafeFileHandle.DangerousGetHandle();

    private const uint OPOST = 1, ONLCR = 4;

    [DllImport("libc", SetLastError = true)]
    private static extern int close(int descriptor);

    [DllImport("libc", SetLastError = true)]
    private static extern int tcgetattr(int descriptor, byte[] termios);

    [DllImport("libc", SetLastError = true)]
    private static extern int tcsetattr(int descriptor, int actions, byte[] termios);

    /// <summary>Reads from one stream and writes to the other.</summary>
    private sealed class Duplex(Stream reader, Stream writer) : Stream
    {
        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) => reader.Read(buffer, offset, count);
        public override void Write(byte[] buffer, int offset, int count) { writer.Write(buffer, offset, count); writer.Flush(); }
        public override void Flush() => writer.Flush();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
