using Gemstone.ArrayExtensions;
using Gemstone.Communication;
using Gemstone.Communication.StateMachines;
using Gemstone.EventHandlerExtensions;
using Gemstone.IO;
using Gemstone.IONProtocol.IONClasses;
using Gemstone.IONProtocol.IONStructureTypes;
using Gemstone.IONProtocol.IONTransport;
using Gemstone.Numeric;
using Gemstone.StringExtensions;
using Gemstone.Threading;
using Gemstone.Threading.SynchronizedOperations;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Gemstone.IONProtocol;

/// <summary>
/// Represents a master station IP binary connection for ION communication.
/// </summary>
public class IONMasterStation : IDisposable
{
    /// <summary>
    /// Default transport protocol for IP binary communication with ION devices.
    /// </summary>
    public const TransportProtocol DefaultProtocol = TransportProtocol.TCP;

    /// <summary>
    /// Default connection string.
    /// </summary>
    public const string DefaultConnectionString = "server=localhost:7700";

    /// <summary>
    /// Default master station address - used as "Message Source" in ION communications.
    /// </summary>
    public const uint DefaultMasterStationAddress = 32000;

    /// <summary>
    /// Default frame timeout.
    /// </summary>
    public const int DefaultResponseFrameTimeout = 10000;

    /// <summary>
    /// Default maximum return transmission attempts.
    /// </summary>
    public const int DefaultMaxRetries = 5;

    /// <summary>
    /// Default byte to use for padding message frames.
    /// </summary>
    public const byte DefaultPaddingByte = 0;

    /// <summary>
    /// Default number of padding bytes to include before each message frame.
    /// </summary>
    public const int DefaultPaddingByteCount = 2;

    #region [ Members ]

    // Events

    /// <summary>
    /// Current status messages emitted by the master station.
    /// </summary>
    /// <remarks>
    /// Message string will be an empty string unless <see cref="EventArgs{T}.Argument"/> represents a valid message.
    /// </remarks>
    public event EventHandler<EventArgs<string>>? StatusMessage;

    /// <summary>
    /// Exceptions that are encountered while operating the class are exposed through this event.
    /// </summary>
    /// <remarks>
    /// Use this event to observe exceptions that occur during asynchronous operations.
    /// </remarks>
    public event EventHandler<EventArgs<Exception>>? ProcessException;

    /// <summary>
    /// Notifies subscribers when connection is established.
    /// </summary>
    public event EventHandler? ConnectionEstablished;

    /// <summary>
    /// Notifies subscribers when connection is terminated.
    /// </summary>
    public event EventHandler? ConnectionTerminated;

    /// <summary>
    /// Indicates to the subscribers that a binary acknowledgment message has been received from the device.
    /// </summary>
    public event EventHandler<EventArgs<bool>>? ReceivedAcknowledgmentMessage;

    /// <summary>
    /// Raised when data is ready to be sent to the device.
    /// </summary>
    /// <remarks>
    /// Subscriber to event should send specified buffer over the client socket or serial port.
    /// </remarks>
    public event EventHandler<EventArgs<byte[], int, int>>? SentBytes;

    /// <summary>
    /// Raised when data is received from the device.
    /// </summary>
    public event EventHandler<EventArgs<byte[], int, int>>? ReceivedBytes;

    // Fields
    private readonly IONFrameParser m_frameParser;
    private ulong m_password;
    private IClient? m_client;
    private byte[]? m_padding;

    /// <summary>
    /// The timeout is stored with each request so the one in effect when the request was queued is
    /// the one applied.
    /// </summary>
    private readonly ConcurrentQueue<(IONProgram Program, Delegate Callback, int Timeout)> m_programRequests;
    private readonly TaskSynchronizedOperation m_executeProgramRequests;
    private CancellationTokenSource? m_cancellationTokenSource;
    private IONTimer<IIONValue>? m_programExecutionTimer;
    private IONFeatureManager? m_featureManager;
    private bool m_disposed;

    #endregion

    #region [ Constructors ]

    /// <summary>
    /// Creates a new <see cref="IONMasterStation"/>.
    /// </summary>
    public IONMasterStation()
    {
        // Setup frame parser
        m_frameParser = new IONFrameParser();
        m_frameParser.ReceivedApplicationLayerMessage += m_frameParser_ReceivedApplicationLayerMessage;
        m_frameParser.ReceivedAcknowledgmentMessage += m_frameParser_ReceivedAcknowledgmentMessage;
        m_frameParser.SendAcknowledgment += m_frameParser_SendAcknowledgment;
        m_frameParser.DataDiscarded += m_frameParser_DataDiscarded;
        m_frameParser.ParsingException += m_frameParser_ParsingException;

        m_programRequests = new ConcurrentQueue<(IONProgram Program, Delegate Callback, int Timeout)>();
        m_executeProgramRequests = new TaskSynchronizedOperation(ExecuteNextProgramRequestAsync, ex => OnProcessException(this, ex));
    }

    #endregion

    #region [ Properties ]

    /// <summary>
    /// Gets or sets size in bytes of the socket receive buffer.
    /// </summary>
    public int ReceiveBufferSize { get; set; } = 32768;

    /// <summary>
    /// Gets or sets size in bytes of the socket send buffer.
    /// </summary>
    public int SendBufferSize { get; set; } = 32768;

    /// <summary>
    /// Gets or sets the timeout in milliseconds to wait until data is available.
    /// </summary>
    public int ResponseFrameTimeout { get; set; } = DefaultResponseFrameTimeout;

    /// <summary>
    /// Gets or sets maximum return transmission attempts when no response is received from the device.
    /// </summary>
    public int MaxRetries { get; set; } = DefaultMaxRetries;

    /// <summary>
    /// Gets or sets connection string to use for IONMasterStation server to connect to.
    /// </summary>
    public string ConnectionString { get; set; } = DefaultConnectionString;

    /// <summary>
    /// Gets or sets the protocol for the connection.
    /// </summary>
    /// <remarks>
    /// Must be either <see cref="TransportProtocol.TCP"/> or <see cref="TransportProtocol.Serial"/>.
    /// </remarks>
    public TransportProtocol Protocol { get; set; } = DefaultProtocol;

    /// <summary>
    /// Gets or sets master station address - used to set "Message Source" in ION communications.
    /// </summary>
    public uint MessageSource { get; set; } = DefaultMasterStationAddress;

    /// <summary>
    /// Gets or sets device address - used to set "Message Destination" in ION communications.
    /// </summary>
    public uint MessageDestination { get; set; } = IONNetworkLayer.BroadcastAddress;

    /// <summary>
    /// Gets the current message identifier.
    /// </summary>
    public ushort CurrentMessageID { get; private set; }

    /// <summary>
    /// Gets the URI of the confirmed IONMasterStation server.
    /// </summary>
    public string ClientUri => m_client?.ServerUri ?? ConnectionString ?? "<undefined>";

    /// <summary>
    /// Gets flag indicating if this <see cref="IONMasterStation"/> is currently connected.
    /// </summary>
    public bool IsConnected => m_client?.CurrentState == ClientState.Connected;

    /// <summary>
    /// Gets or sets the number of padding bytes to include before each message frame.
    /// </summary>
    public int PaddingByteCount { get; set; } = DefaultPaddingByteCount;

    /// <summary>
    /// Gets or sets the byte to use for padding message frames.
    /// </summary>
    public byte PaddingByte { get; set; } = DefaultPaddingByte;

    /// <summary>
    /// Gets the ION feature manager.
    /// </summary>
    /// <remarks>
    /// Master station must be connect to access the feature manager.
    /// </remarks>
    public IONFeatureManager FeatureManager =>
        !IsConnected ? throw new InvalidOperationException("Master station is not connected") :
        m_featureManager ?? throw new ArgumentNullException(nameof(FeatureManager));

    /// <summary>
    /// Interlocked access lets the executor and the client or parser event threads swap and read
    /// the timer reference without a lock. CompareExchange with null and null is an atomic read.
    /// </summary>
    private IONTimer<IIONValue>? ProgramExecutionTimer
    {
        get => Interlocked.CompareExchange(ref m_programExecutionTimer, null, null);
        set => Interlocked.Exchange(ref m_programExecutionTimer, value);
    }

    #endregion

    #region [ Methods ]

    /// <summary>
    /// Tries to get the manager-class for the desired <paramref name="classType"/>.
    /// </summary>
    /// <param name="classType">Class type for desired manager-class.</param>
    /// <param name="managerClass">Found manager-class if successful; otherwise, <see langword="null"/>.</param>
    /// <returns>
    /// <see langword="true"/> if manager-class exists for the specified <paramref name="classType"/>; otherwise, <see langword="false"/>.
    /// </returns>
    /// <remarks>
    /// Master station must be connect to access the feature manager.
    /// </remarks>
    public bool TryGetManagerClass(IONClassType classType, [NotNullWhen(true)] out IONManagerClass? managerClass) => 
        FeatureManager.TryGetManagerClass(classType, out managerClass);

    #region [ Disposal ]

    /// <summary>
    /// Releases all the resources used by this object.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Releases the unmanaged resources used by this object and optionally releases the managed resources.
    /// </summary>
    /// <param name="disposing">
    /// <c>true</c> to release both managed and unmanaged resources;
    /// <c>false</c> to release only unmanaged resources.
    /// </param>
    protected virtual void Dispose(bool disposing)
    {
        if (m_disposed)
            return;

        try
        {
            // This is reached only from a finalizer, where managed objects must not be touched.
            // m_disposed is still set in the finally block.
            if (!disposing)
                return;

            // Cancelling first stops the executor loop and fails any pending promise before the
            // client and parser are torn down.
            m_cancellationTokenSource?.Cancel();
            m_cancellationTokenSource?.Dispose();

            // Detach client event handlers
            SetClientHandlers(null);

            if (m_frameParser is null)
                return;

            m_frameParser.ReceivedApplicationLayerMessage -= m_frameParser_ReceivedApplicationLayerMessage;
            m_frameParser.ReceivedAcknowledgmentMessage -= m_frameParser_ReceivedAcknowledgmentMessage;
            m_frameParser.SendAcknowledgment -= m_frameParser_SendAcknowledgment;
            m_frameParser.DataDiscarded -= m_frameParser_DataDiscarded;
            m_frameParser.ParsingException -= m_frameParser_ParsingException;
            m_frameParser.Dispose();
        }
        finally
        {
            m_disposed = true;
        }
    }

    #endregion

    #region [ Client Connection ]

    // Attach/detach to events on the client reference so we can just
    // reattach to events if the client reference changes
    private void SetClientHandlers(IClient? client)
    {
        if (m_client is not null)
        {
            m_client.ConnectionAttempt -= m_client_ConnectionAttempt;
            m_client.ConnectionEstablished -= m_client_ConnectionEstablished;
            m_client.ConnectionException -= m_client_ConnectionException;
            m_client.ConnectionTerminated -= m_client_ConnectionTerminated;
            m_client.ReceiveDataComplete -= m_client_ReceiveDataComplete;
            m_client.ReceiveDataException -= m_client_ReceiveDataException;
            m_client.SendDataException -= m_client_SendDataException;

            (m_client as IDisposable)?.Dispose();
        }

        m_client = client;

        if (m_client is not null)
        {
            m_client.ConnectionAttempt += m_client_ConnectionAttempt;
            m_client.ConnectionEstablished += m_client_ConnectionEstablished;
            m_client.ConnectionException += m_client_ConnectionException;
            m_client.ConnectionTerminated += m_client_ConnectionTerminated;
            m_client.ReceiveDataComplete += m_client_ReceiveDataComplete;
            m_client.ReceiveDataException += m_client_ReceiveDataException;
            m_client.SendDataException += m_client_SendDataException;
        }
    }

    /// <summary>
    /// Connects (or reconnects) the master station to a IONMasterStation server.
    /// </summary>
    public void Connect()
    {
        Dictionary<string, string> settings = ConnectionString.ParseKeyValuePairs();
        // The Protocol property overrides any protocol key in the connection string, so
        // ClientBase.Create builds the matching client type.
        settings["Protocol"] = Protocol.ToString(); // Ensure protocol in settings matches Protocol property value
        string connectionString = settings.JoinKeyValuePairs();

        IClient client = ClientBase.Create(connectionString);

        if (client is Gemstone.Communication.TcpClient tcpClient)
        {
            // Raw ION framing carries no payload markers, and NoDelay sends small command frames
            // right away instead of holding them for Nagle batching.
            tcpClient.PayloadAware = false;
            tcpClient.NoDelay = true;
        }

        // A value of -1 means unlimited connection attempts, so the client keeps retrying in the
        // background after drops.
        client.MaxConnectionAttempts = -1;
        client.ReceiveBufferSize = ReceiveBufferSize;
        client.SendBufferSize = SendBufferSize;

        // Replacing the client disposes the previous one, so calling Connect again reconnects
        // instead of leaking the old client.
        SetClientHandlers(client);

        bool isAlphaNumeric = false;

        if (settings.TryGetValue("password", out string? password) && !string.IsNullOrWhiteSpace(password))
        {
            // A purely numeric password is kept as its ulong value. Anything that fails to parse
            // is treated as ASCII text and packed into bytes below.
            isAlphaNumeric = !ulong.TryParse(password, out m_password);

            if (isAlphaNumeric)
            {
                // Validate password that cannot be expressed as a ULong value
                // When password is not expressable as a ULong, password is an ASCII string and
                // has an inherent 6-byte limit
                if (password!.Contains(' '))
                    throw new ArgumentException("Alphanumeric ION device password cannot contain a space.");

                if (password.Length > 6)
                    throw new ArgumentException("Alphanumeric ION device password must be 6 characters or less.");

                byte[] passwordBytes = Encoding.ASCII.GetBytes(password);

                if (passwordBytes.Length == 0)
                    throw new ArgumentException("Failed to parse any ASCII bytes from alphanumeric ION device password.");

                if (passwordBytes.Length > 6)
                    throw new ArgumentException("ASCII bytes parsed from alphanumeric ION device password exceeds 6 bytes.");

                // Right-aligns the ASCII bytes in an 8-byte big-endian buffer so the password
                // lands in the low bytes of the ulong. For example, "abc" becomes five zero bytes
                // followed by the three ASCII bytes, leaving the top two bytes free for the user
                // ID and the alphanumeric flag.
                if (passwordBytes.Length < 8)
                    passwordBytes = Enumerable.Repeat(default(byte), 8 - passwordBytes.Length).Concat(passwordBytes).ToArray();

                m_password = BigEndian.ToUInt64(passwordBytes, 0);
            }
        }
        else
        {
            // With no password the value is zero, but a user ID may still be ORed in below.
            m_password = ulong.MinValue;
        }

        if (settings.TryGetValue("user", out string? user))
        {
            // The user must be written as "USER" followed by a number from 1 to 50. Both "USER5"
            // and "USER05" parse, and "USER00" or "USER51" throw.
            if (!user.StartsWith("USER") || !ulong.TryParse(user.Substring(4), out ulong userID) || userID == 0 || userID > 50)
                throw new FormatException($"Failed to parse provided ION device user \"{user}\" as an valid username (USER## between 01 and 50).");

            // Any password bits above 48 would collide with the user ID bits that are ORed in
            // next, so the combined value is rejected rather than silently corrupted.
            if (m_password > 0x0000FFFFFFFFFFFF)
                throw new ArgumentException("User ID cannot be added to password that is larger than 6 bytes in length.");

            // The user ID takes bits 48 to 55, above the 6-byte password. For example, USER05 with
            // password 1234 gives 0x0005_0000_0000_04D2. The earlier range check keeps the ID at
            // 50 or below, so it fits in one byte and cannot reach the top flag bit.
            m_password |= userID << 48;
        }

        // The top bit marks the password as ASCII text rather than a number. It is set after the
        // user ID so that the 6-byte check above only inspects password and user bits.
        if (isAlphaNumeric)
            m_password |= 0x8000000000000000;

        // A fresh token source is needed each time, because Disconnect cancels the old one and
        // EnqueueProgramRequest refuses work while it is cancelled. The previous source is
        // replaced without being disposed. It and the padding are ready before the client starts,
        // since the first connection queues the feature manager's program at once.
        Interlocked.Exchange(ref m_cancellationTokenSource, new CancellationTokenSource());
        m_executeProgramRequests.CancellationToken = m_cancellationTokenSource.Token;

        // Pre-calculate padding bytes
        m_padding = Enumerable.Repeat(PaddingByte, PaddingByteCount).ToArray();

        m_frameParser?.Start();
        // Initiate a connection - we attempt to stay connected
        // when possible and use auto-reconnect functions of client
        client.ConnectAsync();
    }

    /// <summary>
    /// Disconnects the master station from the IONMasterStation server and stops
    /// automatic reconnect procedure (if it was in process).
    /// </summary>
    public void Disconnect()
    {
        // Without a client, before Connect, there is nothing to do. A client still trying to
        // connect or reconnect is stopped like a connected one.
        if (m_client is null)
            return;

        // The token is cancelled first so the executor stops re-queuing work before the queue is
        // emptied, each queued request's callback told of the cancellation, and the client is
        // closed.
        m_cancellationTokenSource?.Cancel();

        while (m_programRequests.TryDequeue(out (IONProgram Program, Delegate Callback, int Timeout) request))
            request.Callback.DynamicInvoke(default, new OperationCanceledException());

        m_client?.Disconnect();
        m_frameParser?.Stop();
        m_featureManager = null;
        // Fails the in-flight program right away instead of letting it wait out the full timeout.
        ProgramExecutionTimer?.Raise(new OperationCanceledException("Disconnected from ION device"));
    }

    #endregion

    #region [ Raw Program Execution ]

    /// <summary>
    /// Creates a new ION program from the specified statement parameters.
    /// </summary>
    /// <param name="handle">ION handle associated with the program.</param>
    /// <param name="method">ION method to execute.</param>
    /// <param name="parameter">ION parameter value.</param>
    /// <returns>New <see cref="IONProgram"/> from the specified parameters.</returns>
    public IONProgram CreateProgram(ushort handle, IONMethod method, IIONValue? parameter = null)
    {
        // A null parameter leaves ParameterValue unset instead of sending an empty data stream.
        if (parameter is null)
        {
            return
            [
                new()
                {
                    Handle = handle,
                    Method = method
                }
            ];
        }

        return
        [
            new()
            {
                Handle = handle,
                Method = method,
                ParameterValue = new IONDataStream()
                {
                    KeyData = parameter
                }
            }
        ];
    }

    /// <summary>
    /// Creates a new ION program from the specified statement parameters.
    /// </summary>
    /// <param name="statements">ION program statements associated with this program.</param>
    /// <returns>New <see cref="IONProgram"/> from the specified parameters.</returns>
    public IONProgram CreateProgram(IEnumerable<(ushort Handle, IONMethod Method)> statements)
    {
        IONProgram program = [];

        program.AddRange(statements.Select(statement => new IONStatement()
        {
            Handle = statement.Handle,
            Method = statement.Method,
        }));

        return program;
    }

    /// <summary>
    /// Sends the specified <paramref name="program"/> to the connected ION device. Accessed <see cref="IIONValue"/> response
    /// value will be sent as a parameter to the provided <paramref name="callback"/> function.
    /// </summary>
    /// <param name="program">ION protocol program to execute.</param>
    /// <param name="callback">
    /// Delegate to call when a response to the program is received. The first provided parameter type will
    /// be treated as the <see cref="IIONValue"/> response value type. Access response value by etiher checking
    /// for a null <see cref="Exception"/> first or attempting implicit type casting of the provided value.
    /// </param>
    public void ExecuteProgram(IONProgram program, Action<IIONValue?, Exception?> callback) =>
        EnqueueProgramRequest(program, callback);

    /// <summary>
    /// Sends the specified <paramref name="program"/> to the connected ION device. Accessed <typeparamref name="T"/> response
    /// value will be sent as a parameter to the provided <paramref name="callback"/> function.
    /// </summary>
    /// <typeparam name="T"><see cref="IIONValue"/> response value type.</typeparam>
    /// <param name="program">ION protocol program to execute.</param>
    /// <param name="callback">Delegate to call when a response to the program is received.</param>
    /// <remarks>
    /// When calling this function, specified <paramref name="callback"/> handler delegate must accept exactly two
    /// parameters having type combination (<typeparamref name="T"/>,<see cref="Exception"/>).
    /// </remarks>
    public void ExecuteProgram<T>(IONProgram program, Action<T, Exception?> callback) where T : IIONValue =>
        EnqueueProgramRequest(program, callback);

    /// <summary>
    /// Asynchronously sends the specified <paramref name="program"/> to the connected ION device.
    /// </summary>
    /// <param name="program">ION protocol program to execute.</param>
    /// <returns>>A task representing the asynchronous operation, Task result is <see cref="IIONValue"/> response.</returns>
    /// <remarks>
    /// If program failed to execute, task returned will be in the faulted state, call <see cref="Task.Wait()"/> or
    /// await the result to throw encountered exception.
    /// </remarks>
    public Task<IIONValue?> ExecuteProgramAsync(IONProgram program) => 
        ExecuteAsyncFromCallback((Action<IONProgram, Action<IIONValue?, Exception?>>)ExecuteProgram, program);

    /// <summary>
    /// Asynchronously sends the specified <paramref name="program"/> to the connected ION device.
    /// </summary>
    /// <typeparam name="T"><see cref="IIONValue"/> response value type.</typeparam>
    /// <param name="program">ION protocol program to execute.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    /// <remarks>
    /// If program failed to execute, task returned will be in the faulted state, call <see cref="Task.Wait()"/> or
    /// await the result to throw encountered exception.
    /// </remarks>
    public Task<T?> ExecuteProgramAsync<T>(IONProgram program) where T : IIONValue => 
        ExecuteAsyncFromCallback<T?, IONProgram>(ExecuteProgram, program);

    private void EnqueueProgramRequest(IONProgram program, Delegate callback)
    {
        if (callback is null)
            throw new ArgumentNullException(nameof(callback));

        // This throws if Connect has never run, because the token source is null, or after
        // Disconnect or Dispose has cancelled it. Requests are only accepted between Connect and
        // Disconnect.
        if (m_cancellationTokenSource?.IsCancellationRequested ?? true)
            throw new OperationCanceledException();

        if (!IsConnected)
            throw new InvalidOperationException("Master station is not connected");

        // The timeout is captured at enqueue time, so changing ResponseFrameTimeout later does not
        // affect requests already queued.
        m_programRequests.Enqueue((program, callback, ResponseFrameTimeout));
        m_executeProgramRequests.RunAsync();
    }

    private async Task ExecuteNextProgramRequestAsync(CancellationToken cancellation)
    {
        if (!m_programRequests.TryDequeue(out (IONProgram Program, Delegate Callback, int Timeout) request))
            return;

        IONProgram program = request.Program;
        Delegate callback = request.Callback;
        int timeout = request.Timeout;

        IIONValue? value = null;
        Exception? exception = null;
        int iterations = 0;

        // If required, master station will send a data frame up to five times in attempt to receive a response.
        while (!cancellation.IsCancellationRequested && iterations <= MaxRetries)
        {
            // Resets the parser before every resend after the first, so partial frames left from
            // the failed attempt are not joined with the new response.
            if (iterations > 0)
                m_frameParser?.Reset();

            // Each attempt, including a retry, gets a fresh message ID. The response handler
            // matches on that ID, so a late reply to an earlier attempt is ignored and the timer
            // is left unchanged. The ushort counter wraps from 65535 back to 0.
            ushort messageID = program.MessageID = CurrentMessageID++;
            TaskCompletionSource<IIONValue?> promise = TaskCompletionSourceFactory.CreateNew<IIONValue?>();
            IONTimer<IIONValue?> timer = new(messageID, promise);
            // Cancellation fails the pending promise at once, so the await below does not sit for
            // the whole timeout after Disconnect or Dispose.
            CancellationTokenRegistration registration = cancellation.Register(() => timer.Raise(new OperationCanceledException()));

            try
            {
                // This publishes the active timer for the receive, acknowledgment and error
                // handlers. Only one program is in flight at a time, because the synchronized
                // operation runs one execution at a time.
                ProgramExecutionTimer = timer;

                IONProgramFrameCollection frames = new(MessageSource, MessageDestination, program, m_password);
                byte[] data = frames.BinaryImage;

                // The timer is started before the send so a response that arrives immediately
                // always finds a running timer to stop.
                timer.Start(timeout);
                SendClientData(data, 0, data.Length);

                iterations++;

                // Wait for promise to set value (or have exception provided)
                Task? retryTask = null;

                try
                {
                    value = await promise.Task;
                    // retryTask stays null on success or on a non-retry exception, so the check
                    // below exits the loop.
                    retryTask = null;
                }
                catch (TimeoutException)
                {
                    // Do nothing if value is null due to timeout
                    if (value is null)
                        continue;
                }
                catch (RetryException retry)
                {
                    // A parse error raises a RetryException with a completed task, so the resend
                    // happens at once. A reconnect raises one with a task that completes when the
                    // connection comes back, or faults if the reconnect fails.
                    retryTask = retry.WhenReady;
                }
                catch (Exception ex)
                {
                    exception = ex;
                }
                
                if (retryTask is null)
                    break;

                try
                {
                    await retryTask;
                }
                catch (Exception ex)
                {
                    // A failed reconnect ends the loop and the callback gets the reconnect
                    // exception.
                    exception = ex;
                    break;
                }
            }
            finally
            {
                await registration.DisposeAsync();
            }
        }

        // The timer is cleared before the callback runs, so any late frame that arrives after this
        // point is dropped by the response handler.
        ProgramExecutionTimer = null;

        // The callback order matters. Cancellation wins over everything, then the
        // retries-exhausted case, in which the last attempt brought neither a value nor an
        // exception, then a value, then an exception.
        if (cancellation.IsCancellationRequested)
            callback.DynamicInvoke(default, new OperationCanceledException());
        else if (iterations > MaxRetries && value is null && exception is null)
            callback.DynamicInvoke(default, new TimeoutException());
        else if (value is not null)
            InvokeCallbackWithValue(program, callback, value);
        else if (exception is not null)
            callback.DynamicInvoke(default, exception);

        // Each run handles one queued request and then schedules itself again to drain the queue.
        // When cancelled, it stops, and the queue is cleared by Disconnect.
        if (!cancellation.IsCancellationRequested)
            m_executeProgramRequests.RunAsync();
    }

    private void InvokeCallbackWithValue(IONProgram program, Delegate callback, IIONValue ionValue)
    {
        IIONValue? decodedValue;
        Exception? processingException = null;

        try
        {
            // The callback's first parameter type sets the conversion target. This is why typed
            // callbacks must take exactly the (T, Exception) pair.
            Type parameterType = callback.Method.GetParameters()[0].ParameterType;

            // If ION device returned an exception as a ION value, apply custom exception handling
            if (ionValue is IONException exception && !parameterType.IsAssignableFrom(typeof(IONException)))
                throw new IONApplicationLayerException(program, exception);

            decodedValue = IONNumeric.Convert(ionValue, parameterType);
        }
        catch (Exception ex)
        {
            decodedValue = null;
            processingException = ex;
        }

        // DynamicInvoke receives null when conversion fails. For a callback whose first parameter
        // is a value type, a null argument is passed as that type's default value.
        callback.DynamicInvoke(decodedValue, processingException);
    }

    #endregion

    #region [ Event Handling ]

    private void SendClientData(byte[] data, int offset, int length)
    {
        data.ValidateParameters(offset, length);

        byte[] buffer;

        // The padding goes in front of every frame, acknowledgments included, and is sent as one
        // buffer so the padding and the frame are never split across two sends.
        using (BlockAllocatedMemoryStream stream = new())
        {
            // Add padding before sending data
            if (m_padding is not null)
                stream.Write(m_padding, 0, m_padding.Length);

            stream.Write(data, offset, length);
            buffer = stream.ToArray();
        }

        m_client?.SendAsync(buffer, 0, buffer.Length);
        // SentBytes is raised whether or not a client exists, and it reports the padded buffer,
        // not the caller's data.
        SentBytes?.SafeInvoke(this, new EventArgs<byte[], int, int>(buffer, 0, buffer.Length));
    }

    private void ReceiveClientData(byte[] data, int offset, int length)
    {
        data.ValidateParameters(offset, length);

        // Let consumers know there is data on the wire
        ReceivedBytes?.SafeInvoke(this, new EventArgs<byte[], int, int>(data, offset, length));

        if (m_frameParser is null)
            return;

        // With 3 bytes or fewer, the sync-byte search is skipped and the bytes go straight to the
        // parser, which can join them with later data.
        if (length <= 3)
        {
            // If there is not enough data to check for sync bytes, just write data to parser
            m_frameParser.Write(data, offset, length);
        }
        else
        {
            // Only write data to parser starting with valid sync byte; a chunk with no sync bytes
            // at its start continues a frame and is written whole
            int readOffset = data.IndexOfSequence(m_frameParser.ProtocolSyncBytes, offset, 3);

            if (readOffset < 0)
                readOffset = offset;

            m_frameParser.Write(data, readOffset, length - (readOffset - offset));
        }
    }

    private void OnStatusMessage(object? sender, string message) => 
        StatusMessage?.SafeInvoke(sender ?? this, new EventArgs<string>(message));

    private void OnProcessException(object? sender, Exception ex) => 
        ProcessException?.SafeInvoke(sender ?? this, new EventArgs<Exception>(ex));

    private void m_frameParser_ReceivedApplicationLayerMessage(object? sender, EventArgs<IIONApplicationLayer> e)
    {
        try
        {
            IIONApplicationLayer message = e.Argument;
            // Takes one snapshot of the timer so the handler works with a single instance even if
            // the executor replaces or clears the property at the same moment.
            IONTimer<IIONValue?>? timer = ProgramExecutionTimer;

            if (message is null || timer is null)
                return;

            // We expect the reception of a master station data stream message
            if (message.MessageType != IONMessageType.DataStream)
            {
                OnStatusMessage(this, $"WARNING: {message.MessageType} unexpected at master station.");
                return;
            }

            if (message is not IONDataStreamMessage dataStreamMessage)
            {
                OnStatusMessage(this, $"WARNING: Message type of \"{message.GetType().Name}\" unexpected at master station.");
                return;
            }

            if (!dataStreamMessage.IsResponseMessage)
            {
                OnStatusMessage(this, "WARNING: Request message unexpected at master station.");
                return;
            }

            if (dataStreamMessage.NetworkLayer is null)
            {
                OnStatusMessage(this, "WARNING: Missing network layer from application layer message.");
                return;
            }

            if (dataStreamMessage.MessageStatus != IONDataStreamMessage.IONMessageStatusType.NormalExecution)
                OnStatusMessage(this, $"WARNING: Abnormal program execution status detected: {dataStreamMessage.MessageStatus}");

            // Make sure we are receiving the reply to the request we sent out, this value should be the same
            // as the request ION message header value seen in first 2 bytes of an ION data packet
            ushort expectedID = timer.RequestMessageID;
            ushort responseID = dataStreamMessage.NetworkLayer.MessageID;

            // A mismatched ID is usually a late reply to an earlier attempt. It is reported and
            // dropped, and the current timer keeps waiting.
            if (expectedID != responseID)
            {
                OnStatusMessage(this, $"WARNING: Message received in response to the wrong request: Request {expectedID} != Response {responseID}");
                return;
            }

            // Expected response message was received - valid data is expected in the key data of a data stream
            IIONValue? response = dataStreamMessage.DataStream?.KeyData;

            // Empty value normally indicates invalid cast of IONData to IONDataStream
            if (response is null)
                timer.Raise(new ArgumentNullException("KeyData"));
            else
                timer.Stop(response);
        }
        catch (Exception ex)
        {
            OnProcessException(this, new InvalidOperationException($"Failed while processing data stream message for API layer: {ex.Message}", ex));
        }
    }

    private void m_frameParser_ReceivedAcknowledgmentMessage(object? sender, EventArgs<bool> e) => 
        ReceivedAcknowledgmentMessage?.SafeInvoke(sender, e);

    private void m_frameParser_SendAcknowledgment(object? sender, EventArgs<IONAcknowledgmentMessageFrameCollection> e)
    {
        byte[] data = e.Argument.BinaryImage;
        SendClientData(data, 0, data.Length);
        // The device sent a multi-frame reply that needs acknowledgment, so the timeout is
        // restarted to give the rest of the frames a full window.
        ProgramExecutionTimer?.Restart();
    }

    private void m_frameParser_DataDiscarded(object? sender, EventArgs<byte[]> e) => 
        OnStatusMessage(sender, $"WARNING: {e.Argument.Length:N0} bytes of data discarded.");

    private void m_frameParser_ParsingException(object? sender, EventArgs<Exception> e)
    {
        OnProcessException(sender, new InvalidOperationException($"Frame parsing exception: {e.Argument.Message}", e.Argument));
        OnStatusMessage(sender, "Attempting to retry the request...");
        // Parse errors trigger an immediate resend through the retry path. Each one uses one of
        // the MaxRetries attempts.
        ProgramExecutionTimer?.Raise(new RetryException());
    }

    private void m_client_ConnectionAttempt(object? sender, EventArgs e) => 
        OnStatusMessage(sender, $"Attempting connection to \"{ClientUri}\"...");

    private void m_client_ConnectionEstablished(object? sender, EventArgs e)
    {
        // If the feature manager already exists, this is a reconnect, and the manager is not
        // rebuilt. The first connection builds it on the thread pool, because its construction
        // presumably issues programs through this station and blocking the client's event thread
        // would stall them.
        if (m_featureManager is not null)
        {
            OnStatusMessage(sender, $"Connection to \"{ClientUri}\" established.");
            ConnectionEstablished?.SafeInvoke(sender, e);
        }
        else
        {
            // Get detected master station information once we have a connection
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // The manager is set before ConnectionEstablished is raised, so subscribers
                    // can read FeatureManager from their handler.
                    m_featureManager = new IONFeatureManager(this);
                    OnStatusMessage(sender, $"Connection to \"{ClientUri}\" established.");
                    ConnectionEstablished?.SafeInvoke(sender, e);
                }
                catch (Exception ex)
                {
                    OnProcessException(this, new InvalidOperationException($"Failed to initialize ION feature manager: {ex.Message}", ex));
                    // Without a feature manager the station is unusable, so it disconnects. That
                    // cancels the token and clears any queued requests.
                    Disconnect();
                }
            });
        }
    }

    private void m_client_ConnectionException(object? sender, EventArgs<Exception> e) => 
        OnProcessException(sender, new InvalidOperationException($"Failed while attempting connection to \"{ClientUri}\": {e.Argument.Message}", e.Argument));

    private void m_client_ConnectionTerminated(object? sender, EventArgs e)
    {
        m_frameParser?.Stop();
        ConnectionTerminated?.SafeInvoke(sender, e);
        OnStatusMessage(sender, $"Connection to \"{ClientUri}\" terminated.");
    }

    private void m_client_ConnectionTerminated_Reconnect(object? sender, EventArgs args)
    {
        IClient? client = m_client;

        try
        {
            // The null check is written as a throw so the same path reports the problem and fails
            // any in-flight program.
            client = client ?? throw new InvalidOperationException("No client to reconnect");
        }
        catch (Exception ex)
        {
            OnProcessException(this, ex);
            ProgramExecutionTimer?.Raise(ex);
            return;
        }

        // This is a one-shot handler. Unhooking it first means a later termination does not start
        // another reconnect unless a new receive error attaches it again.
        client.ConnectionTerminated -= m_client_ConnectionTerminated_Reconnect;

        TaskCompletionSource<object?> promise = TaskCompletionSourceFactory.CreateNew<object?>();

        void OnConnectionEstablished(object? source, EventArgs eventArgs)
        {
            promise.SetResult(null);
        }

        void OnConnectionTerminated(object? source, EventArgs eventArgs)
        {
            promise.SetException(new Exception("Reconnect failed"));
        }

        client.ConnectionEstablished += OnConnectionEstablished;
        client.ConnectionTerminated += OnConnectionTerminated;

        // The temporary handlers come off once the reconnect settles either way, so a later
        // connect or terminate event does not try to complete the promise a second time.
        promise.Task.ContinueWith(_ =>
        {
            client.ConnectionEstablished -= OnConnectionEstablished;
            client.ConnectionTerminated -= OnConnectionTerminated;
        });

        OnStatusMessage(sender, $"Attempting to reconnect to \"{ClientUri}\"...");

        // Reopen frame parser and reconnect client
        m_frameParser?.Start();
        client.ConnectAsync();

        // Let timer know an automatic request will need to be retried
        if (ProgramExecutionTimer is not null)
            ProgramExecutionTimer.Raise(new RetryException(promise.Task));
    }

    private void m_client_ReceiveDataComplete(object? sender, EventArgs<byte[], int> e) => 
        ReceiveClientData(e.Argument1, 0, e.Argument2);

    private void m_client_ReceiveDataException(object? sender, EventArgs<Exception> e)
    {
        OnProcessException(sender, new InvalidOperationException($"Receive data exception: {e.Argument.Message}", e.Argument));

        // Fault tolerance: Connection has become unhealthy and 
        // client is exhibiting connect/disconnect behavior.
        if (TriggersReconnect(e.Argument))
        {
            IClient? client = m_client;

            if (client is not null)
                client.ConnectionTerminated += m_client_ConnectionTerminated_Reconnect;
        }
        else
        {
            // Any other receive error fails the in-flight attempt with that exception, and it is
            // not retried.
            ProgramExecutionTimer?.Raise(e.Argument);
        }
    }

    private void m_client_SendDataException(object? sender, EventArgs<Exception> e) => 
        OnProcessException(sender, new InvalidOperationException($"Send data exception: {e.Argument.Message}", e.Argument));

    // Checks if exception triggers an auto-reconnect attempt
    private static bool TriggersReconnect(Exception ex) =>
        ex is SocketException { ErrorCode: 10054 };

    #endregion

    #region [ Async Program Execution Helpers ]

    // Wraps a simple action that triggers a single callback with derived value or exception
    // callback into a task that will be set when the callback is fired
    private Task<TResult> ExecuteAsyncFromCallback<TResult>(Action<Action<TResult?, Exception?>> executor)
    {
        TaskCompletionSource<TResult> promise = TaskCompletionSourceFactory.CreateNew<TResult>();

        executor(delegate (TResult? value, Exception? ex)
        {
            // A null exception means success, and the value is passed through even when it is
            // null. This is the same pairing InvokeCallbackWithValue and the failure callbacks
            // produce.
            if (ex is null)
                promise.SetResult(value!);
            else
                promise.SetException(ex);
        });

        return promise.Task;
    }

    // Wraps an action that takes an additional parameter and triggers a single callback with
    // derived value or exception callback into a task that will be set when the callback is fired
    private Task<TResult> ExecuteAsyncFromCallback<TResult, TParam>(Action<TParam, Action<TResult?, Exception?>> executor, TParam param)
    {
        TaskCompletionSource<TResult> promise = TaskCompletionSourceFactory.CreateNew<TResult>();

        executor(param, delegate (TResult? value, Exception? ex)
        {
            if (ex is null)
                promise.SetResult(value!);
            else
                promise.SetException(ex);
        });

        return promise.Task;
    }

    // Wraps an action that takes two additional parameters and triggers a single callback with
    // derived value or exception callback into a task that will be set when the callback is fired
    private Task<TResult> ExecuteAsyncFromCallback<TResult, TParam1, TParam2>(Action<TParam1, TParam2, Action<TResult?, Exception?>> executor, TParam1 param1, TParam2 param2)
    {
        TaskCompletionSource<TResult> promise = TaskCompletionSourceFactory.CreateNew<TResult>();

        executor(param1, param2, delegate (TResult? value, Exception? ex)
        {
            if (ex is null)
                promise.SetResult(value!);
            else
                promise.SetException(ex);
        });

        return promise.Task;
    }

    #endregion

    #region [ Register Class Helpers ]

    /// <summary>
    /// Gets (or initializes) a new instance of the specified register class type.
    /// </summary>
    /// <typeparam name="T">Type of the register class.</typeparam>
    /// <param name="handle">Handle of the group to retrieve.</param>
    /// <returns>An instance of the specified register class for the given <paramref name="handle"/>.</returns>
    /// <remarks>The class type specified by <typeparamref name="T"/> must expose a default constructor.</remarks>
    public T GetRegisterClass<T>(ushort handle) where T : IIONClass, new() => new() { Source = this, Handle = handle };

    /// <summary>
    /// Gets (or initializes) a new instance of the specified register class type.
    /// </summary>
    /// <typeparam name="T">Type of the register class.</typeparam>
    /// <param name="handle">Handle of the group to retrieve.</param>
    /// <returns>An instance of the specified register class for the given <paramref name="handle"/>.</returns>
    /// <remarks>The class type specified by <typeparamref name="T"/> must expose a default constructor.</remarks>
    public T GetRegisterClass<T>(IONUInt handle) where T : IIONClass, new() => GetRegisterClass<T>((ushort)handle);

    /// <summary>
    /// Gets (or initializes) a new instance of the specified register class type.
    /// </summary>
    /// <typeparam name="T">Type of the register class.</typeparam>
    /// <param name="handle">Handle of the group to retrieve.</param>
    /// <returns>An instance of the specified register class for the given <paramref name="handle"/>.</returns>
    /// <remarks>The class type specified by <typeparamref name="T"/> must expose a default constructor.</remarks>
    public T GetRegisterClass<T>(IONHandle handle) where T : IIONClass, new() => GetRegisterClass<T>((ushort)handle);

    /// <summary>
    /// Gets (or initializes) an instance of the standard event log class.
    /// </summary>
    /// <returns>An instance of the <see cref="IONEventLogClass"/> class.</returns>
    public IONEventLogClass GetEventLogClass() => GetRegisterClass<IONEventLogClass>((ushort)IONUserGroups.SafeFirst);
    #endregion

    #region [ Class Shortcuts ]

    /// <summary>
    /// Reads the current value of the specified numeric register.
    /// </summary>
    /// <param name="register">Handle of the numeric register to read.</param>
    /// <param name="callback">Value being read.</param>
    /// <remarks>
    /// Read numeric registers using master station support class instance of the <see cref="IONNumericRegisterClass"/> class.
    /// </remarks>
    public void ReadNumericRegister(ushort register, Action<IONFloat?, Exception?> callback) => 
        EnqueueProgramRequest(CreateProgram(register, IONMethod.Read), callback);

    /// <summary>
    /// Reads the current value of the specified numeric register.
    /// </summary>
    /// <param name="register">Handle of the numeric register to read.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    /// <remarks>
    /// If program failed to execute, task returned will be in the faulted state, call <see cref="Task.Wait()"/> or
    /// await the result to throw encountered exception.
    /// </remarks>
    /// <remarks>
    /// Read numeric registers using master station support class instance of the <see cref="IONNumericRegisterClass"/> class.
    /// </remarks>
    public Task<IONFloat?> ReadNumericRegisterAsync(ushort register) => 
        ExecuteAsyncFromCallback<IONFloat?, ushort>(ReadNumericRegister, register);

    /// <summary>
    /// Reads the current value of the specified boolean register.
    /// </summary>
    /// <param name="register">Handle of the boolean register to read.</param>
    /// <param name="callback">Value being read.</param>
    public void ReadBooleanRegister(ushort register, Action<IONBool?, Exception?> callback) => 
        EnqueueProgramRequest(CreateProgram(register, IONMethod.Read), callback);

    /// <summary>
    /// Reads the current value of the specified boolean register.
    /// </summary>
    /// <param name="register">Handle of the boolean register to read.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    /// <remarks>
    /// If program failed to execute, task returned will be in the faulted state, call <see cref="Task.Wait()"/> or
    /// await the result to throw encountered exception.
    /// </remarks>
    public Task<IONBool?> ReadBooleanRegisterAsync(ushort register) => 
        ExecuteAsyncFromCallback<IONBool?, ushort>(ReadBooleanRegister, register);

    /// <summary>
    /// Reads the current value of the specified list of registers.
    /// </summary>
    /// <param name="registers">Collection of registers to read.</param>
    /// <param name="callback">List of <see cref="IONValue"/> objects</param>
    /// <remarks>
    /// While registers can be any IONValue derived type, this is typically used to bulk read numeric and boolean registers.
    /// </remarks>
    public void ReadRegisters(IEnumerable<ushort> registers, Action<IONList?, Exception?> callback) => 
        EnqueueProgramRequest(CreateProgram(registers.Select(register => (register, IONMethod.Read))), callback);

    /// <summary>
    /// Reads the current value of the specified list of registers.
    /// </summary>
    /// <param name="registers">Collection of registers to read.</param>
    /// <returns>A task representing the asynchronous operation, Task result is <see cref="IONList"/> response.</returns>
    /// <remarks>
    /// While registers can be any IONValue derived type, this is typically used to bulk read numeric and boolean registers.
    /// </remarks>
    public Task<IONList?> ReadRegistersAsync(IEnumerable<ushort> registers) => 
        ExecuteAsyncFromCallback<IONList?, IEnumerable<ushort>>(ReadRegisters, registers);

    /// <summary>
    /// Reads the current value of the name string register that is associated with specified <paramref name="handle"/>.
    /// </summary>
    /// <param name="handle">Handle of the object that is associated with the name string register being read.</param>
    /// <param name="callback">Value being read.</param>
    /// <remarks>
    /// Read register name using master station support class instance, e.g., <see cref="IONGenericClass{T}.ReadName()"/>,
    /// that is an instance of the generic IonGenericClass{T} class.
    /// </remarks>
    public void ReadName(ushort handle, Action<IONString?, Exception?> callback) => 
        EnqueueProgramRequest(CreateProgram(handle, IONMethod.ReadName), callback);

    /// <summary>
    /// Reads the current value of the name string register that is associated with specified <paramref name="handle"/>.
    /// </summary>
    /// <param name="handle">Handle of the object that is associated with the name string register being read.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    /// <remarks>
    /// If program failed to execute, task returned will be in the faulted state, call <see cref="Task.Wait()"/> or
    /// await the result to throw encountered exception.
    /// </remarks>
    /// <remarks>
    /// Read register name using master station support class instance, e.g., <see cref="IONGenericClass{T}.ReadName()"/>,
    /// that is an instance of the generic IonGenericClass{T} class.
    /// </remarks>
    public Task<IONString?> ReadNameAsync(ushort handle) => 
        ExecuteAsyncFromCallback<IONString?, ushort>(ReadName, handle);

    /// <summary>
    /// Reads the current value of the label string register that is associated with specified <paramref name="handle"/>.
    /// </summary>
    /// <param name="handle">Handle of the object that is associated with the label string register being read.</param>
    /// <param name="callback">Value being read.</param>
    /// <remarks>
    /// Read register label using master station support class instance, e.g., <see cref="IONGenericClass{T}.ReadLabel()"/>,
    /// that is an instance of the generic IonGenericClass{T} class.
    /// </remarks>
    public void ReadLabel(ushort handle, Action<IONString?, Exception?> callback) => 
        EnqueueProgramRequest(CreateProgram(handle, IONMethod.ReadLabel), callback);

    /// <summary>
    /// Reads the current value of the label string register that is associated with specified <paramref name="handle"/>.
    /// </summary>
    /// <param name="handle">Handle of the object that is associated with the label string register being read.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    /// <remarks>
    /// If program failed to execute, task returned will be in the faulted state, call <see cref="Task.Wait()"/> or
    /// await the result to throw encountered exception.
    /// </remarks>
    /// <remarks>
    /// Read register label using master station support class instance, e.g., <see cref="IONGenericClass{T}.ReadLabel()"/>,
    /// that is an instance of the generic IonGenericClass{T} class.
    /// </remarks>
    public Task<IONString?> ReadLabelAsync(ushort handle) => 
        ExecuteAsyncFromCallback<IONString?, ushort>(ReadLabel, handle);

    /// <summary>
    /// Writes the specified string label to the label string register that is associated with specified <paramref name="handle"/>.
    /// </summary>
    /// <param name="handle">Handle of the object that is associated with the label string register being written.</param>
    /// <param name="label">Value to set.</param>
    /// <param name="callback">Value being read.</param>
    /// <remarks>
    /// Set register label using master station support class instance, e.g., <see cref="IONGenericClass{T}.WriteLabel(IONString)"/>,
    /// that is an instance of the generic IonGenericClass{T} class.
    /// </remarks>
    public void WriteLabel(ushort handle, IONString label, Action<IONBool?, Exception?> callback) => 
        EnqueueProgramRequest(CreateProgram(handle, IONMethod.WriteLabel, label), callback);

    /// <summary>
    /// Writes the specified string label to the label string register that is associated with specified <paramref name="handle"/>.
    /// </summary>
    /// <param name="handle">Handle of the object that is associated with the label string register being written.</param>
    /// <param name="label">Value to set.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    /// <remarks>
    /// If program failed to execute, task returned will be in the faulted state, call <see cref="Task.Wait()"/> or
    /// await the result to throw encountered exception.
    /// </remarks>
    /// <remarks>
    /// Set register label using master station support class instance, e.g., <see cref="IONGenericClass{T}.WriteLabel(IONString)"/>,
    /// that is an instance of the generic IonGenericClass{T} class.
    /// </remarks>
    public Task<IONBool?> WriteLabelAsync(ushort handle, IONString label) => 
        ExecuteAsyncFromCallback<IONBool?, ushort, IONString>(WriteLabel, handle, label);

    /// <summary>
    /// Determines if object for the specified <paramref name="handle"/> is managed by another object.
    /// </summary>
    /// <param name="handle">Handle of the object being queried for the handle of a parent, i.e., manager, object.</param>
    /// <param name="callback">
    /// Handle value being read, zero if device is not managed by another device. Returned handle will most
    /// commonly reference a manager class instance.
    /// </param>
    public void ReadParent(ushort handle, Action<ushort, Exception?> callback) => 
        // The device answers an IONUInt, which the queued callback takes and hands on as the handle.
        EnqueueProgramRequest(CreateProgram(handle, IONMethod.ReadParent), (IONUInt? parent, Exception? ex) => callback((ushort)(parent?.Value ?? 0), ex));

    /// <summary>
    /// Determines if object for the specified <paramref name="handle"/> is managed by another object.
    /// </summary>
    /// <param name="handle">Handle of the object being queried for the handle of a parent, i.e., manager, object.</param>
    /// <returns>Handle value being read, zero if device is not managed by another device. Returned handle will most
    /// commonly reference a manager class instance.</returns>
    public Task<ushort> ReadParentAsync(ushort handle) => 
        ExecuteAsyncFromCallback<ushort, ushort>(ReadParent, handle);

    /// <summary>
    /// Reads the next position beyond the end of the log.
    /// </summary>
    /// <param name="handle">Handle of the log to be queried.</param>
    /// <param name="callback">Value being read.</param>
    public void ReadLogPosition(ushort handle, Action<IONUInt?, Exception?> callback) => 
        EnqueueProgramRequest(CreateProgram(handle, IONMethod.ReadLogPosition), callback);

    /// <summary>
    /// Reads the next position beyond the end of the log.
    /// </summary>
    /// <param name="handle">Handle of the log to be queried.</param>
    /// <returns>Value being read.</returns>
    public Task<IONUInt?> ReadLogPositionAsync(ushort handle) => 
        ExecuteAsyncFromCallback<IONUInt?, ushort>(ReadLogPosition, handle);

    /// <summary>
    /// Reads log records from the specified log handle.
    /// </summary>
    /// <param name="handle">Handle of the log to be queried.</param>
    /// <param name="range">Defines a range of log entries to access (can be range of index, recNo, sourceID, time, or virtTime).</param>
    /// <param name="callback">Value being read.</param>
    public void ReadLogRecords(ushort handle, IONRange range, Action<IONLogArray?, Exception?> callback) => 
        EnqueueProgramRequest(CreateProgram(handle, IONMethod.Access, range), callback);

    /// <summary>
    /// Reads log records from the specified log handle.
    /// </summary>
    /// <param name="handle">Handle of the log to be queried.</param>
    /// <param name="range">Defines a range of log entries to access (can be index or sourceID).</param>
    /// <returns>Value being read.</returns>
    public Task<IONLogArray?> ReadLogRecordsAsync(ushort handle, IONRange range) => 
        ExecuteAsyncFromCallback<IONLogArray?, ushort, IONRange>(ReadLogRecords, handle, range);

    #endregion

    #endregion

    #region [ Type ]

    /// <summary>
    /// This type is only used as a signal to the executor loop, through a timer raise, that the
    /// attempt should be resent after WhenReady completes. It is never surfaced to callers.
    /// </summary>
    private class RetryException : Exception
    {
        public RetryException(Task whenReady) => WhenReady = whenReady;

        /// <summary>
        /// With no task given, it holds an already-completed task, which means resend immediately.
        /// </summary>
        public RetryException() : this(Task.CompletedTask)
        {
        }

        public Task WhenReady { get; }
    }

    #endregion
}
