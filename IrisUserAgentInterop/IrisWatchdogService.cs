/*
 * Carries SessionBookingLog records one way over a local named pipe. Client connects, serializes
 * one record with protobuf-net and closes. Server runs one background loop that accepts a
 * connection, reads one record, raises SessionBookingLogReceived and then waits for the next
 * client. Failures are written to the Windows Application event log and also raised through the
 * same event. StopServer cancels the shared token, which ends the loop, and a later StartPipe
 * replaces the token so the server can start again.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using ProtoBuf;
using IrisUserAgentInterop.Entities;

namespace IrisUserAgentInterop
{
    public class IrisWatchdogService
    {
        private const string _EVENTLOG_SOURCE = "IrisWatchdogService";
        private const string _EVENTLOG_NAME = "Application";
        /// <summary>
        /// Server and Client both use this name, so it must match on both sides.
        /// </summary>
        private const string _PIPE_NAME = "IrisWatchdogService.Pipe";

        public class Server
        {
            private static Task _serverTask = null;
            /// <summary>
            /// Once cancelled, a token source stays cancelled, which is why StartPipe replaces it
            /// before it starts again.
            /// </summary>
            private static CancellationTokenSource _cts = new CancellationTokenSource(); 

            /// <summary>
            /// The server passes either a record with a null exception, or a null record with the
            /// exception that stopped that connection.
            /// </summary>
            public delegate void SessionBookingLogReceivedHandler(SessionBookingLog sessionBookingLog, Exception exception, EventArgs e);
            public static event SessionBookingLogReceivedHandler SessionBookingLogReceived;

            /// <summary>
            /// Call this before logging, because WriteToEventLog drops any message whose source
            /// does not exist. Creating a source usually needs administrator rights.
            /// </summary>
            public static void SetupEventLog()
            {
                if (!EventLog.SourceExists(_EVENTLOG_SOURCE))
                {
                    EventLog.CreateEventSource(_EVENTLOG_SOURCE, _EVENTLOG_NAME);
                }
            }

            /// <summary>
            /// Catches every exception, so a logging failure never breaks the pipe loop.
            /// </summary>
            public static void WriteToEventLog(string message, EventLogEntryType type, int eventID)
            {
                try
                {
                    if (EventLog.SourceExists(_EVENTLOG_SOURCE))
                    {
                        using (var eventLog = new EventLog(_EVENTLOG_NAME))
                        {
                            eventLog.Source = _EVENTLOG_SOURCE;
                            eventLog.WriteEntry(message, type, eventID);
                        }
                    }
                }
                catch (Exception)
                {
                    // Ignore writing to the event log errors
                }
            }

            public static void StartPipe()
            {
                // While the loop is still running, a second call does nothing.
                if (_serverTask == null || _serverTask.IsCompleted)
                {
                    // A cancelled token would stop the new loop at once, so it is replaced first.
                    if (_cts.IsCancellationRequested)
                    {
                        _cts = new CancellationTokenSource(); // a stopped server starts again
                    }
                    _serverTask = Task.Run(async () =>
                    {
                        // Enable access from non-admin users
                        var pipeSecurity = new PipeSecurity();
                        try
                        {
                            // Lets processes of ordinary users connect with read and write access,
                            // while the process owner gets full control.
                            pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                                PipeAccessRights.ReadWrite, AccessControlType.Allow));
                            pipeSecurity.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().Owner,
                                PipeAccessRights.FullControl, AccessControlType.Allow));
                        }
                        catch (NotImplementedException)
                        {
                            pipeSecurity = null; // Mono has no Windows ACLs (WindowsIdentity.Owner): the pipe's access follows the file mode
                        }

                        while (!_cts.Token.IsCancellationRequested)
                        {
                            try
                            {
                                // Each pass creates a fresh read-only server instance for one
                                // client and disposes it afterwards, so at most one instance from
                                // this loop exists at a time.
                                using (var pipe = new NamedPipeServerStream(_PIPE_NAME, PipeDirection.In, 10, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 2048, 2048, pipeSecurity))
                                {
                                    // Wait for connection in a cancellable manner
                                    await pipe.WaitForConnectionAsync(_cts.Token).ConfigureAwait(false);
                                    WriteToEventLog("NamedPipeServerStream connection established.", EventLogEntryType.Information, 101);

                                    try
                                    {
                                        // Use Task.Run to handle deserialization in the thread pool, with cancellation support
                                        var sessionBookingLog = await Task.Run(() =>
                                        {
                                            // Reads a root message up to the end of the stream,
                                            // which comes when the client disposes its end. The
                                            // token only stops the task from starting; it does not
                                            // interrupt a read already in progress.
                                            return Serializer.Deserialize<SessionBookingLog>(pipe);
                                        }, _cts.Token);

                                        if (sessionBookingLog != null)
                                        {
                                            SessionBookingLogReceived?.Invoke(sessionBookingLog, null, EventArgs.Empty);
                                        }
                                        else
                                        {
                                            WriteToEventLog("NamedPipeServerStream connection received an empty SessionBookingLog.", EventLogEntryType.Warning, 102);
                                        }
                                    }
                                    catch (ProtoBuf.ProtoException ex)
                                    {
                                        // Bad data is only logged, and the loop goes on to accept
                                        // the next client.
                                        WriteToEventLog("NamedPipeServerStream connection failed deserialization to SessionBookingLog: " + ex.Message, EventLogEntryType.Error, 103);
                                    }
                                    finally
                                    {
                                        // Drops the client whether or not the read succeeded,
                                        // before the using block disposes the instance.
                                        pipe.Disconnect();
                                    }
                                }
                            }
                            catch (OperationCanceledException ex)
                            {
                                // Handle cancellation or disconnection gracefully
                                WriteToEventLog(
                                    $"NamedPipeServerStream connection received an OperationCanceledException." +
                                    $"\\r\\n\r\n" +
                                    $"Message: {ex.Message}" +
                                    $"\\r\\n\r\n" +
                                    $"Time: {DateTime.Now}." +
                                    $"\\r\\n\r\n" +
                                    $"This may indicate a client disconnection or a server shutdown request.",
                                    EventLogEntryType.Information,
                                    201
                                );
                                // Leaving the loop completes the task, which lets StartPipe start
                                // a new one.
                                break; // Exit the loop on cancellation
                            }
                            catch (Exception ex)
                            {
                                WriteToEventLog(
                                    $"NamedPipeServerStream connection received an Exception." +
                                    $"\\r\\n\r\n" +
                                    $"Message: {ex.Message}" +
                                    $"\\r\\n\r\n" +
                                    $"Type: {ex.GetType().FullName}" +
                                    $"\\r\\n\r\n" +
                                    $"Stack Trace: {ex.StackTrace}" +
                                    $"\\r\\n\r\n" +
                                    $"Time: {DateTime.Now}.",
                                    EventLogEntryType.Error,
                                    200
                                );

                                // Subscribers hear about the failure with a null record. A
                                // 1-second delay follows, so a repeating error does not spin.
                                SessionBookingLogReceived?.Invoke(null, ex, EventArgs.Empty);

                                // Delay to avoid hot loop in case of failure
                                await Task.Delay(1000, _cts.Token);
                            }
                        }
                    }, _cts.Token);
                }
            }

            /// <summary>
            /// Only signals the token and does not wait. A pending WaitForConnectionAsync throws
            /// OperationCanceledException, which ends the loop.
            /// </summary>
            public static void StopServer()
            {
                _cts.Cancel();
            }
        }

        public class Client
        {
            /// <summary>
            /// Throws TimeoutException if no server accepts within 10 seconds. Disposing the pipe
            /// at the end of the using block closes it, which ends the server's read.
            /// </summary>
            public static async Task SendSessionBookingLogAync(SessionBookingLog sessionBookingLog)
            {
                using (var pipe = new NamedPipeClientStream(".", _PIPE_NAME, PipeDirection.Out, PipeOptions.Asynchronous))
                {
                    var connectTask = pipe.ConnectAsync(10000);
                    var timeoutTask = Task.Delay(10000);

                    // A separate 10-second delay races the connect. If the delay wins, or the
                    // connect ends without a connection, the same TimeoutException is thrown.
                    if (await Task.WhenAny(connectTask, timeoutTask) == timeoutTask || !pipe.IsConnected)
                    {
                        throw new TimeoutException("The operation has timed out after 10 seconds.");
                    }

                    // Writes the message with no length prefix, so the server relies on the stream
                    // ending to know the record is complete.
                    Serializer.Serialize<SessionBookingLog>(pipe, sessionBookingLog);
                    await pipe.FlushAsync(); // Ensures all data is sent
                }
            }
        }
    }
}
