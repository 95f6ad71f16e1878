using System.Runtime.InteropServices;

namespace Evnevan.Desktop.Stats;

// Present events from DXGI and from the graphics kernel, read through a real-time trace session.
internal sealed class EtwPresentSource : IPresentSource, IDisposable
{
    public const string SessionName = "Evnevan frame rate";
    public const int ErrorAccessDenied = 5;       // a standard user, which is every normal case
    public const int ErrorAlreadyExists = 183;    // a crashed run left its session behind; reclaimed once
    public const ushort DxgiPresentStart = 42;    // event id of DXGI's present start
    public const ushort DxgKrnlPresentInfo = 184; // event id of the graphics kernel's present info
    public const ulong DxgiKeywords = 0x2;
    public const ulong DxgKrnlKeywords = 0x8000000;
    internal const int PropertiesSize = 120;    // EVENT_TRACE_PROPERTIES, without the logger name that follows it
    internal const int LogFileSize = 448;       // EVENT_TRACE_LOGFILEW, Unicode build

    private const int WnodeBufferSize = 0;
    private const int WnodeGuid = 24;
    private const int WnodeClientContext = 40;
    private const int WnodeFlags = 44;
    private const int PropBufferSize = 48;
    private const int PropMinimumBuffers = 52;
    private const int PropMaximumBuffers = 56;
    private const int PropLogFileMode = 64;
    private const int PropFlushTimer = 68;
    private const int PropLoggerNameOffset = 116;
    private const int LogLoggerName = 8;
    private const int LogProcessTraceMode = 28;
    private const int LogEventRecordCallback = 424;
    internal const int RecordProcessId = 12;
    internal const int RecordTimeStamp = 16;
    internal const int RecordProviderId = 24;
    internal const int RecordEventId = 40;
    private const uint WNODE_FLAG_TRACED_GUID = 0x20000;
    private const uint EVENT_TRACE_REAL_TIME_MODE = 0x100;
    private const uint PROCESS_TRACE_MODE_REAL_TIME = 0x100;
    private const uint PROCESS_TRACE_MODE_EVENT_RECORD = 0x10000000;
    private const uint EVENT_TRACE_CONTROL_STOP = 1;
    private const uint EVENT_CONTROL_CODE_ENABLE_PROVIDER = 1;
    private const byte TRACE_LEVEL_VERBOSE = 5;

    public static readonly Guid DxgiProvider = new("CA11C036-0102-4A2D-A6AD-F03CFED5D3C9");   // Microsoft-Windows-DXGI
    public static readonly Guid DxgKrnlProvider = new("802EC45A-1E99-4B83-9920-87C98277BA9D"); // Microsoft-Windows-DxgKrnl
    /// <summary>
    /// What OpenTraceW returns on failure, also used as the mark for no open trace.
    /// </summary>
    private static readonly ulong InvalidTrace = ulong.MaxValue;

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void EventRecordCallback(nint record);

    private readonly object gate = new();
    private readonly EventRecordCallback callback;
    private ulong session, trace = InvalidTrace;
    private nint loggerName;
    private Thread? reader;
    private Action<PresentEvent>? present;

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int StartTraceW(out ulong handle, string name, nint properties);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int ControlTraceW(ulong handle, string name, nint properties, uint control);

    [DllImport("advapi32.dll")]
    private static extern int EnableTraceEx2(ulong handle, ref Guid provider, uint control, byte level, ulong matchAny, ulong matchAll, uint timeout, nint parameters);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern ulong OpenTraceW(nint logFile);

    [DllImport("advapi32.dll")]
    private static extern int ProcessTrace(ulong[] handles, uint count, nint start, nint end);

    [DllImport("advapi32.dll")]
    private static extern int CloseTrace(ulong handle);

    public EtwPresentSource() => callback = OnEvent;

    public int Start(Action<PresentEvent> onPresent)
    {
        lock (gate)
        {
            // Already reading: a second Start does nothing and reports success.
            if (reader is not null) return 0;
            present = onPresent;

            int error = StartSession(out session);
            if (error == ErrorAlreadyExists)
            {
                // This run holds no handle to the leftover, so it is stopped by name, then one
                // more start is tried.
                StopByName();
                error = StartSession(out session);
            }
            if (error is not 0) return error;

            Guid[] providers = [DxgiProvider, DxgKrnlProvider];
            ulong[] keywords = [DxgiKeywords, DxgKrnlKeywords];
            for (var i = 0; i < providers.Length; i++)
            {
                var guid = providers[i];
                error = EnableTraceEx2(session, ref guid, EVENT_CONTROL_CODE_ENABLE_PROVIDER, TRACE_LEVEL_VERBOSE, keywords[i], 0, 0, nint.Zero);
                if (error != 0)
                {
                    // The new session is stopped so it is not left running without a reader.
                    StopByName();
                    return error;
                }
            }

            var log = Marshal.AllocHGlobal(LogFileSize);
            try
            {
                Zero(log, LogFileSize);
                // Kept until Stop, which frees it only after the reader has ended.
                loggerName = Marshal.StringToHGlobalUni(SessionName);
                Marshal.WriteIntPtr(log, LogLoggerName, loggerName);
                // Without the raw-timestamp mode, time stamps arrive converted to 100 ns units,
                // the scale FrameRateMath counts in. Offsets 8, 28 and 424 are LogLoggerName,
                // LogProcessTraceMode and LogEventRecordCallback.
                Marshal.WriteInt32(log, LogProcessTraceMode, (int)(PROCESS_TRACE_MODE_REAL_TIME | PROCESS_TRACE_MODE_EVENT_RECORD));
                // The delegate lives in a field for the object's lifetime, so this function
                // pointer stays valid while the reader calls it.
                Marshal.WriteIntPtr(log, LogEventRecordCallback, Marshal.GetFunctionPointerForDelegate(callback));
                trace = OpenTraceW(log);
            }
            finally
            {
                Marshal.FreeHGlobal(log);
            }
            if (trace == InvalidTrace)
            {
                error = Marshal.GetLastWin32Error();
                StopByName();
                // A zero last-error is reported as 1 so the caller never reads a failed open as
                // success.
                return error is 0 ? 1 : error;
            }

            // The thread captures this copy, since Stop resets the field to InvalidTrace while
            // ProcessTrace may still be running.
            var opened = trace;
            // ProcessTrace blocks until the session stops; exceptions are dropped because nothing
            // awaits this thread.
            reader = new Thread(() => { try { ProcessTrace([opened], 1, nint.Zero, nint.Zero); } catch (Exception) { } })
            {
                // Background, so a reader still blocked does not keep the process alive.
                IsBackground = true,
                Name = SessionName,
            };
            reader.Start();
            return 0;
        }
    }

    public void Stop()
    {
        Thread? toJoin;
        lock (gate)
        {
            toJoin = reader;
            reader = null;
            present = null;
            // Stopping the session ends the real-time stream, which lets ProcessTrace return on
            // the reader thread.
            StopByName();
            if (trace != InvalidTrace)
            {
                try { CloseTrace(trace); } catch (Exception) { }
                trace = InvalidTrace;
            }
        }
        // Capped at two seconds so Stop does not hang on a reader that does not return.
        try { toJoin?.Join(TimeSpan.FromSeconds(2)); } catch (Exception) { }
        lock (gate)
            // Not when a new Start has begun reading in the meantime.
            if (reader is null && loggerName != nint.Zero)
            {
                Marshal.FreeHGlobal(loggerName);
                loggerName = nint.Zero;
            }
    }

    public void Dispose() => Stop();

    // Reads a saved trace file with the same record layout, handing each record to the given action.
    internal static int ReadFile(string path, Action<nint> record)
    {
        EventRecordCallback reading = pointer =>
        {
            // An exception from the action is dropped rather than thrown into ProcessTrace.
            try { record(pointer); } catch (Exception) { }
        };
        var log = Marshal.AllocHGlobal(LogFileSize);
        var fileName = Marshal.StringToHGlobalUni(path);
        try
        {
            Zero(log, LogFileSize);
            // Without the real-time mode, ProcessTrace reads the file to its end and then returns.
            Marshal.WriteIntPtr(log, 0, fileName);                      // LogFileName
            Marshal.WriteInt32(log, LogProcessTraceMode, (int)PROCESS_TRACE_MODE_EVENT_RECORD);
            Marshal.WriteIntPtr(log, LogEventRecordCallback, Marshal.GetFunctionPointerForDelegate(reading));
            var handle = OpenTraceW(log);
            if (handle == InvalidTrace)
                return Marshal.GetLastWin32Error();
            try
            {
                return ProcessTrace([handle], 1, nint.Zero, nint.Zero);
            }
            finally
            {
                CloseTrace(handle);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(log);
            Marshal.FreeHGlobal(fileName);
            // Keeps the callback reachable until ProcessTrace has returned, since native code
            // holds only its function pointer.
            GC.KeepAlive(reading);
        }
    }

    // One event record read in place: its process, its time stamp and which of the two present events it is.
    // Null for any other event.
    internal static PresentEvent? Decode(nint record)
    {
        // Offset 40 is the event id; 12, 16 and 24 below are RecordProcessId, RecordTimeStamp and
        // RecordProviderId.
        var eventId = (ushort)Marshal.ReadInt16(record, RecordEventId);
        if (eventId is not (DxgiPresentStart or DxgKrnlPresentInfo))
            return null;

        var provider = new byte[16];
        Marshal.Copy(record + RecordProviderId, provider, 0, 16);
        var guid = new Guid(provider);
        // Event ids belong to their provider, so each id is accepted only from its own provider.
        var kind = eventId == DxgiPresentStart && guid == DxgiProvider ? PresentKind.Dxgi
                 : eventId == DxgKrnlPresentInfo && guid == DxgKrnlProvider ? PresentKind.Kernel
                 : (PresentKind?)null;
        if (kind is not { } present)
            return null;

        return new PresentEvent(Marshal.ReadInt32(record, RecordProcessId), Marshal.ReadInt64(record, RecordTimeStamp), present);
    }

    // The managed callback must not throw back into the native caller.
    private void OnEvent(nint record)
    {
        try
        {
            // Stop clears present from another thread; an event arriving after that is dropped.
            if (Decode(record) is { } decoded)
                Volatile.Read(ref present)?.Invoke(decoded);
        }
        catch (Exception) { }
    }

    private static int StartSession(out ulong handle)
    {
        // Example: "Evnevan frame rate" is 18 characters, 38 bytes with its terminator, so the
        // buffer is 158 bytes with the name right after the properties.
        var nameBytes = (SessionName.Length + 1) * 2;
        var size = PropertiesSize + nameBytes;
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            Zero(buffer, size);
            Marshal.WriteInt32(buffer, WnodeBufferSize, size);          // Wnode.BufferSize
            // Offset 24 is the Wnode GUID, a fresh one for each start.
            Marshal.Copy(Guid.NewGuid().ToByteArray(), 0, buffer + WnodeGuid, 16);
            // 1 selects the performance-counter clock for the session's time stamps.
            Marshal.WriteInt32(buffer, WnodeClientContext, 1);          // Wnode.ClientContext
            Marshal.WriteInt32(buffer, WnodeFlags, (int)WNODE_FLAG_TRACED_GUID);
            Marshal.WriteInt32(buffer, PropBufferSize, 64);             // BufferSize, KB
            Marshal.WriteInt32(buffer, PropMinimumBuffers, 4);          // MinimumBuffers
            Marshal.WriteInt32(buffer, PropMaximumBuffers, 16);         // MaximumBuffers
            Marshal.WriteInt32(buffer, PropLogFileMode, (int)EVENT_TRACE_REAL_TIME_MODE);
            Marshal.WriteInt32(buffer, PropFlushTimer, 1);              // FlushTimer, seconds
            // 116 is PropLoggerNameOffset, where StartTraceW writes the session name back into the
            // buffer.
            Marshal.WriteInt32(buffer, PropLoggerNameOffset, PropertiesSize); // LoggerNameOffset
            return StartTraceW(out handle, SessionName, buffer);
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    // Stops the session by its name: a leftover one before a second start, and this run's own when stopping.
    private static void StopByName()
    {
        const int size = PropertiesSize + 4096; // room for the names ControlTrace writes back
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            Zero(buffer, size);
            Marshal.WriteInt32(buffer, WnodeBufferSize, size);
            Marshal.WriteInt32(buffer, PropLoggerNameOffset, PropertiesSize);
            // Handle 0 with a name stops whichever session has that name; the result is ignored
            // because there may be none.
            ControlTraceW(0, SessionName, buffer, EVENT_TRACE_CONTROL_STOP);
        }
        catch (Exception) { }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    private static void Zero(nint at, int size)
    {
        // AllocHGlobal leaves memory uninitialized, and every field not written must read as zero.
        for (var i = 0; i < size; i++)
            Marshal.WriteByte(at, i, 0);
    }
}
