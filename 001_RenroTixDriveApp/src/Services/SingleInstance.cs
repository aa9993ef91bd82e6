using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace RenroTix.Drive.App.Services;

/// <summary>
/// One running copy per Windows session and user: the first start holds a named mutex and
/// listens on a named pipe; any later start hands its arguments over the pipe and leaves.
/// </summary>
public static class SingleInstance
{
    // "Local\" keeps the mutex to this Windows session. Pipe names are machine-wide, so the pipe
    // carries the session and user in its name, and CurrentUserOnly keeps other accounts off it.
    static readonly string Id = $"RenveDex-{Environment.UserName}-{SessionId()}";
    static readonly string MutexName = @"Local\" + Id;
    static readonly string PipeName = Id;

    /// <summary>Held for the life of the process: while it lives, TryStart elsewhere answers false.</summary>
    static Mutex? _mutex;

    static int SessionId()
    {
        try { return System.Diagnostics.Process.GetCurrentProcess().SessionId; } catch { return 0; }
    }

    /// <summary>
    /// False when another copy already runs in this session. Otherwise listens on a background
    /// thread and calls onArgs, on that thread, for each message another start sends.
    /// </summary>
    public static bool TryStart(Action<string[]> onArgs)
    {
        var mutex = new Mutex(true, MutexName, out var first);
        if (!first) { mutex.Dispose(); return false; }
        _mutex = mutex;
        new Thread(() => Listen(onArgs)) { IsBackground = true, Name = "SingleInstance" }.Start();
        return true;
    }

    static void Listen(Action<string[]> onArgs)
    {
        NamedPipeServerStream? next = null;
        while (true)
        {
            var pipe = next;
            next = null;
            try
            {
                pipe ??= Open();
                pipe.WaitForConnection();
                // The next instance listens before this one closes, so a start that comes
                // meanwhile is taken by it instead of finding no pipe or a closing one.
                next = Open();
                using var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, leaveOpen: true);
                var args = JsonSerializer.Deserialize<string[]>(reader.ReadLine() ?? "null");
                if (args is null) continue;
                // Answered before onArgs runs: "--quit" may end this process before it returns.
                pipe.WriteByte(1);
                pipe.Flush();
                onArgs(args);
            }
            // A sender that hangs up half way, or a handler that throws, costs that one message;
            // the listening thread must live on, or the next start would find no one to hand to.
            catch (Exception) { Thread.Sleep(100); }
            finally { pipe?.Dispose(); }
        }
    }

    static NamedPipeServerStream Open() => new(PipeName, PipeDirection.InOut,
        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly);

    /// <summary>
    /// Hands args to the running copy. True only when it answered within timeoutMs that it took
    /// them; false when no copy listens, it did not answer, or the pipe failed.
    /// </summary>
    public static bool Send(string[] args, int timeoutMs)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut,
                PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            pipe.Connect(timeoutMs);
            pipe.Write(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(args) + "\n"));
            pipe.Flush();
            var ack = pipe.ReadAsync(new byte[1], 0, 1);
            return ack.Wait(timeoutMs) && ack.Result == 1;
        }
        catch { return false; }
    }
}
