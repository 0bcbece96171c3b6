/*
 * Decides whether this process is the first running instance by creating a named mutex scoped to
 * the current user. Only the first instance starts a background named-pipe loop. A later instance
 * calls PassCommandLine to send its arguments, joined by '|' and ended by '\n', then reads the
 * reply until the pipe closes. The listener passes the parsed arguments to the static
 * CommandLineHandler and writes back its string. The mutex lives in a static field, so this
 * process keeps it for its whole lifetime.
 */
using Serenity.Services.Integrations;
using System;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Serenity.Utilities
{
    public class SingleInstanceEnforcer
    {
        private const string MUTEX_NAME = "SerenityMutex_{0}";
        private const string PIPE_NAME = "SerenityPipe_{0}";
        /// <summary>
        /// Held statically so the mutex object, and the ownership taken when it is created, stays
        /// alive as long as the process.
        /// </summary>
        private static Mutex? _mutex = null;
        private static CancellationTokenSource? _cancellationTokenSource = null;
        /// <summary>
        /// Fills both name templates, giving "SerenityMutex_Release" and "SerenityPipe_Release", so
        /// only processes using the same suffix find each other.
        /// </summary>
        private const string ENV_SUFFIX = "Release";
        public static CommandLineDelegate? CommandLineHandler { get; set; }
        
        public static bool IsFirst(CommandLineDelegate commandLineHandler)
        {
            CommandLineHandler = commandLineHandler;
            var name = string.Format(MUTEX_NAME, ENV_SUFFIX);
            // With initiallyOwned true, isFirst reports whether this call created the mutex.
            // CurrentUserOnly limits the match to this user's processes, across sessions.
            _mutex = new Mutex(true, name, new NamedWaitHandleOptions { CurrentUserOnly = true, CurrentSessionOnly = false }, out var isFirst);
            if (!isFirst)
                return false;

            _cancellationTokenSource = new CancellationTokenSource();
            // The listener runs on the thread pool for the rest of the process and catches its own
            // faults.
            _ = Task.Run(() => ListenForOtherInstances(_cancellationTokenSource.Token));
            return true;
        }

        public static string? PassCommandLine(string[] args)
        {
            var pipeName = string.Format(PIPE_NAME, ENV_SUFFIX);
            try
            {
                using var client = new NamedPipeClientStream(
                    ".",
                    pipeName,
                    PipeDirection.InOut);

                // Waits up to 2000 ms for a listener; a timeout throws, and the catch returns
                // null.
                client.Connect(2000);

                // ["a", "b"] becomes "a|b\n". The listener reads up to the newline and splits on
                // '|' again.
                var payload = Encoding.UTF8.GetBytes(string.Join("|", args) + "\n");
                client.Write(payload, 0, payload.Length);
                client.Flush();
                // WaitForPipeDrain is supported only on Windows; it blocks until the server has
                // read the bytes.
                if (OperatingSystem.IsWindows())
                    client.WaitForPipeDrain();

                using var ms = new System.IO.MemoryStream();
                var buf = new byte[4096];
                int read;
                // Reads until Read returns 0, which happens when the server disposes its end after
                // writing the reply.
                do
                {
                    read = client.Read(buf, 0, buf.Length);
                    if (read <= 0) break;
                    ms.Write(buf, 0, read);
                } while (read > 0);

                // An empty string means the server answered without a handler response; null means
                // no server was reached or the IO failed.
                return Encoding.UTF8.GetString(ms.ToArray());
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static async Task ListenForOtherInstances(CancellationToken cancellationToken)
        {
            var pipeName = string.Format(PIPE_NAME, ENV_SUFFIX);

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // MaxAllowedServerInstances lets several instances share the name; the loop
                    // creates one per client and disposes it after replying.
                    var server = new NamedPipeServerStream(
                        pipeName,
                        PipeDirection.InOut,
                        NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous);

                    try
                    {
                        await server.WaitForConnectionAsync(cancellationToken);

                        using var ms = new System.IO.MemoryStream();
                        var buffer = new byte[4096];
                        int read;
                        // Stops once a chunk ends in '\n'. If "a|b\n" arrives in one read, its
                        // last byte ends the loop. A zero read, meaning the client is gone, breaks
                        // before buffer[read - 1] is checked.
                        do
                        {
                            read = await server.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
                            if (read <= 0) break;
                            ms.Write(buffer, 0, read);
                        } while (buffer[read - 1] != (byte)'\n');

                        var incomingRaw = Encoding.UTF8.GetString(ms.ToArray());
                        var incomingClean = incomingRaw.TrimEnd('\n');
                        // An empty payload gives no arguments rather than one empty argument.
                        var incomingArgs = string.IsNullOrEmpty(incomingClean)
                            ? Array.Empty<string>()
                            : incomingClean.Split('|');

                        string? response = null;
                        // The handler runs on the listener's thread-pool thread, not the UI
                        // thread.
                        if (CommandLineHandler is not null)
                            response = await CommandLineHandler(incomingArgs);

                        // No terminator is added here, because the client reads until the dispose
                        // in finally closes the pipe.
                        var respBytes = Encoding.UTF8.GetBytes(response ?? string.Empty);
                        await server.WriteAsync(respBytes.AsMemory(0, respBytes.Length), cancellationToken);
                        await server.FlushAsync(cancellationToken);
                        if (OperatingSystem.IsWindows())
                            server.WaitForPipeDrain();
                    }
                    finally
                    {
                        await server.DisposeAsync();
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation raised while waiting, reading or writing ends the loop instead
                    // of being retried.
                    break;
                }
                catch (Exception)
                {
                    if (cancellationToken.IsCancellationRequested)
                        break;
                    // Waits before listening again, so a lasting fault does not spin the loop.
                    await Task.Delay(1000);
                }
            }
        }

    }
}
