/*
 * Runs a command line under a Windows pseudo console and streams its output. Start creates two
 * pipes, the pseudo console and the child process, then starts a reader thread that raises Output
 * for each chunk and a waiter thread. When the process ends, the waiter closes the console, joins
 * the reader and raises Exited. Write and Resize may be called from other threads, and separate
 * locks guard the input handle and the console handle against Dispose closing them.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace memo_gallebex3;

/// <summary>
/// Windows 의사 콘솔(ConPTY)에서 명령줄 하나를 돌린다. Output은 읽기 스레드에서, Exited는 프로세스가
/// 끝나고 남은 출력을 다 보낸 뒤 한 번 (Dispose 뒤에는 둘 다 없음).
/// 읽기 스레드가 출력 핸들을, 대기 스레드가 프로세스 핸들을 닫는다.
/// </summary>
internal sealed class ConPtySession : IDisposable
{
    public event Action<byte[], int>? Output;
    public event Action? Exited;
    public int ProcessId { get; private set; }

    private IntPtr _pc, _inWrite, _outRead, _proc;
    private Thread? _reader;
    /// <summary>
    /// _disposed goes from 0 to 1 once, through Interlocked.Exchange in Dispose. Both threads check
    /// it before raising an event.
    /// </summary>
    private int _disposed;
    private readonly object _pcLock = new(), _inLock = new();

    public void Start(string commandLine, string workDir, short cols, short rows)
    {
        // The console reads input from inRead and writes output to outWrite, while this class
        // keeps the other ends, _inWrite and _outRead. Either failure throws with the last Win32
        // error.
        if (!CreatePipe(out var inRead, out _inWrite, IntPtr.Zero, 0) || !CreatePipe(out _outRead, out var outWrite, IntPtr.Zero, 0))
            throw new Win32Exception();
        int hr = CreatePseudoConsole(Coord(cols, rows), inRead, outWrite, 0, out _pc);
        CloseHandle(inRead); CloseHandle(outWrite);   // 의사 콘솔이 제 사본을 갖는다
        if (hr != 0) throw new Win32Exception(hr);

        IntPtr size = IntPtr.Zero;
        // This first call passes no list, only to learn the buffer size it needs, so its false
        // result is expected and ignored.
        InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref size);
        IntPtr attrs = Marshal.AllocHGlobal(size);
        try
        {
            var si = new StartupInfoEx { cb = Marshal.SizeOf<StartupInfoEx>(), lpAttributeList = attrs };
            // The list holds one attribute carrying _pc, and the extended-startup flag makes
            // CreateProcessW read it. A failure at any of the three steps throws, and the finally
            // block still frees the list.
            if (!InitializeProcThreadAttributeList(attrs, 1, 0, ref size)
                || !UpdateProcThreadAttribute(attrs, 0, (IntPtr)0x20016, _pc, (IntPtr)IntPtr.Size, IntPtr.Zero, IntPtr.Zero)
                || !CreateProcessW(null, new StringBuilder(commandLine), IntPtr.Zero, IntPtr.Zero, false,
                                   0x80000 /* EXTENDED_STARTUPINFO_PRESENT */, IntPtr.Zero, workDir, ref si, out var pi))
                throw new Win32Exception();
            ProcessId = pi.dwProcessId;
            _proc = pi.hProcess;
            // The primary thread handle is not needed and is closed at once. The process handle is
            // kept for the waiter.
            CloseHandle(pi.hThread);
        }
        finally { DeleteProcThreadAttributeList(attrs); Marshal.FreeHGlobal(attrs); }

        // The reader is stored so that the waiter can join it and Dispose can tell whether Start
        // got this far.
        _reader = new Thread(Read) { IsBackground = true };
        _reader.Start();
        new Thread(Wait) { IsBackground = true }.Start();
    }

    private void Read()
    {
        var buf = new byte[8192];
        // The loop ends when ReadFile fails or returns zero bytes, as it does once the console is
        // closed. The same buffer is reused for the next read, so an Output handler has to consume
        // the n bytes before it returns.
        while (ReadFile(_outRead, buf, buf.Length, out int n, IntPtr.Zero) && n > 0)
            if (_disposed == 0) Output?.Invoke(buf, n);
        CloseHandle(_outRead);
    }

    private void Wait()
    {
        // Blocks with no timeout until the child exits.
        WaitForSingleObject(_proc, -1);
        CloseHandle(_proc);
        ClosePc();          // 남은 출력을 흘려보내고 읽기 스레드를 끝낸다
        // Joining the reader makes Exited come after the last Output.
        _reader!.Join();
        if (_disposed == 0) Exited?.Invoke();
    }

    private void ClosePc()
    {
        // The lock and the zero check close the console once, whether the waiter or Dispose gets
        // there first, and keep Resize from using a closed handle.
        lock (_pcLock)
        {
            if (_pc != IntPtr.Zero) ClosePseudoConsole(_pc);
            _pc = IntPtr.Zero;
        }
    }

    public void Write(byte[] data)
    {
        lock (_inLock)
            if (_inWrite != IntPtr.Zero) WriteFile(_inWrite, data, data.Length, out _, IntPtr.Zero);
    }

    public void Resize(short cols, short rows)
    {
        lock (_pcLock)
            if (_pc != IntPtr.Zero) ResizePseudoConsole(_pc, Coord(cols, rows));
    }

    public void Dispose()
    {
        // Only the first call goes on. Later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        ClosePc();          // 프로세스가 끝나고 막힌 쓰기도 풀린다
        lock (_inLock)
        {
            CloseHandle(_inWrite);
            _inWrite = IntPtr.Zero;
        }
        if (_reader == null) CloseHandle(_outRead);   // Start 실패: 읽기 스레드가 없다
    }

    // COORD{X=cols, Y=rows}는 4바이트 값 하나로 넘어간다
    private static int Coord(short cols, short rows) => (ushort)cols | rows << 16;

    /// <summary>
    /// Fields follow the native extended startup-info layout in order. Start sets only cb and
    /// lpAttributeList and leaves the rest zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct StartupInfoEx
    {
        public int cb;
        public IntPtr lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError, lpAttributeList;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInfo
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    private const string K = "kernel32.dll";
    [DllImport(K, SetLastError = true)] private static extern bool CreatePipe(out IntPtr read, out IntPtr write, IntPtr attrs, int size);
    [DllImport(K)] private static extern int CreatePseudoConsole(int size, IntPtr input, IntPtr output, int flags, out IntPtr pc);
    [DllImport(K)] private static extern int ResizePseudoConsole(IntPtr pc, int size);
    [DllImport(K)] private static extern void ClosePseudoConsole(IntPtr pc);
    [DllImport(K, SetLastError = true)] private static extern bool InitializeProcThreadAttributeList(IntPtr list, int count, int flags, ref IntPtr size);
    [DllImport(K, SetLastError = true)]
    private static extern bool UpdateProcThreadAttribute(IntPtr list, int flags, IntPtr attr, IntPtr value, IntPtr size, IntPtr prev, IntPtr retSize);
    [DllImport(K)] private static extern void DeleteProcThreadAttributeList(IntPtr list);
    [DllImport(K, SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessW(string? app, StringBuilder cmd, IntPtr procAttrs, IntPtr threadAttrs, bool inherit,
                                              int flags, IntPtr env, string dir, ref StartupInfoEx si, out ProcessInfo pi);
    [DllImport(K, SetLastError = true)] private static extern bool ReadFile(IntPtr h, [Out] byte[] buf, int n, out int read, IntPtr overlapped);
    [DllImport(K, SetLastError = true)] private static extern bool WriteFile(IntPtr h, byte[] buf, int n, out int written, IntPtr overlapped);
    [DllImport(K)] private static extern int WaitForSingleObject(IntPtr h, int ms);
    [DllImport(K)] private static extern bool CloseHandle(IntPtr h);
}
