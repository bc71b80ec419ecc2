/*
 * Wraps native process calls from coredll.dll and toolhelp.dll, the Windows CE system libraries,
 * behind a small managed Process type. GetProcesses takes a Toolhelp process snapshot and walks it
 * with Process32First and Process32Next, refilling one byte buffer on each call. It parses each
 * entry through the nested PROCESSENTRY32 class into a read-only Process holding the name, process
 * ID, thread count and base address. Kill later reopens a process by that stored ID to end it.
 * LaunchApp, FindWindowByName and GetRunningFilename are separate static helpers that go through
 * System.Diagnostics.Process or FindWindow.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Threading;

public class Process
{
	/// <summary>
	/// INVALID_HANDLE_VALUE is compared with the OpenProcess result in Kill. PROCESS_TERMINATE is
	/// the only access right Kill requests. TH32CS_SNAPPROCESS asks the snapshot for the process
	/// list.
	/// </summary>
	private const int INVALID_HANDLE_VALUE = -1;
	private const int PROCESS_TERMINATE    =  1;
	private const int TH32CS_SNAPPROCESS   =  2;

	private string processName;
	/// <summary>
	/// Holds the process ID from the snapshot entry wrapped in an IntPtr, not an OS handle; Kill
	/// casts it back to int and passes it to OpenProcess as the PID.
	/// </summary>
	private IntPtr handle;
    private int threadCount;
    private int baseAddress;

    [DllImport("coredll.dll", SetLastError = true)]
    public static extern int GetModuleFileName(
    IntPtr hModule, [Out] byte[] lpFilename, int nSize);

	//*** Late-Bound API methods
    // Process Enum
	[ DllImport("toolhelp.dll") ]
	static extern IntPtr CreateToolhelp32Snapshot (uint flags, uint processid);
	[ DllImport("toolhelp.dll") ]
	static extern int CloseToolhelp32Snapshot (IntPtr handle);
	[ DllImport("toolhelp.dll") ]
	static extern int Process32First (IntPtr handle, [Out] Byte[] pe);
	[ DllImport("toolhelp.dll") ]
	static extern int Process32Next (IntPtr handle, [Out] Byte[] pe);
    [DllImport("coredll.dll")]
    static extern IntPtr OpenProcess(int flags, bool fInherit, int PID);

    [DllImport("coredll.dll", EntryPoint = "TerminateProcess")]
	static extern bool TerminateProcess(IntPtr handle, uint ExitCode);

	[DllImport("coredll.dll", EntryPoint = "CloseHandle")]
	static extern bool CloseHandle (IntPtr handle);

    [DllImport("coredll.dll", EntryPoint = "SetForegroundWindow")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetForegroundWindow(IntPtr handle);

    [DllImport("CoreDll.DLL", SetLastError = true)]
    static extern int CreateProcess(string imageName, string cmdLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, int boolInheritHandles, int dwCreationFlags, IntPtr lpEnvironment, IntPtr lpszCurrentDir, [In]byte[] si, [Out] ProcessInfo pi);

    [DllImport("coredll")]
    static extern uint WaitForSingleObject(IntPtr handle, uint dwMilliseconds);

    [DllImport("coredll.dll", SetLastError = true)]
    static extern int GetExitCodeProcess(IntPtr handle, ref int lpExitCode);

    [DllImport("coredll.dll")]
    static extern IntPtr FindWindow( string className, string windowName);


	public Process()
	{
	}

	/// <summary>
	/// Only GetProcesses builds populated instances; the values are fixed here and exposed
	/// read-only through the properties below.
	/// </summary>
	private Process(IntPtr id, string procname, int threadcount, int baseaddress)
	{
		handle = id;
		processName = procname;
        threadCount = threadcount;
        baseAddress = baseaddress;
	}

	/// <summary>
	/// The string form is the executable name as parsed from the snapshot entry, with the trailing
	/// NULs already cut off.
	/// </summary>
	public override string ToString()
	{
		return processName;
	}
	//*** Public methods
    public int BaseAddress
    {
        get
        {
            return baseAddress;
        }
    }

    public int ThreadCount
    {
        get
        {
            return threadCount;
        }
    }

    public IntPtr Handle
	{
		get
		{
			return handle;
		}
	}

	public string ProcessName
	{
		get
		{
			return processName;
		}
	}


	
	public void Kill()
	{
		// Opens the process by the PID stored in handle, asking only for terminate access, ends it
		// with exit code 0, then closes the opened handle; if the result equals
		// INVALID_HANDLE_VALUE (-1), nothing is done.
		IntPtr hWnd = OpenProcess(PROCESS_TERMINATE, false, (int) handle);
		
		if (hWnd != (IntPtr) INVALID_HANDLE_VALUE)
		{
			TerminateProcess(hWnd, 0);
			CloseHandle(hWnd);
		}

    }

    public static void LaunchApp(string filename, string paramaters, bool waitForExit)
    {
        // The full System.Diagnostics name is required because inside this class the name Process
        // refers to the class itself; with waitForExit set, the caller blocks until the started
        // program ends.
        System.Diagnostics.Process p = System.Diagnostics.Process.Start(filename, paramaters);
        if (waitForExit)
        {
            p.WaitForExit();
        }
    }
    
    public static IntPtr FindWindowByName(string windowName)
    {
        // A null class name makes FindWindow match on the window title alone; the returned window
        // handle can then be passed to SetForegroundWindow.
        return FindWindow(null, windowName);
    }

    

	public static List<Process> GetProcesses()
	{
		List<Process> processarray = new List<Process>();
		IntPtr snapshothandle;
        // Counts failed snapshot attempts. The loop tries at most 11 times and sleeps 1 ms between
        // tries; on the 11th failure safety reaches 11, which is greater than 10, so the loop
        // exits still holding the failed handle.
        int safety = 0;
		while (true)
        {
            snapshothandle = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
            // Success is judged by the handle being positive when read as an int, so zero and
            // negative values such as -1 both count as failure.
            if ((int)snapshothandle > 0)
                break;
            else
            {
                safety++;
                if (safety > 10)
                    break;
                Thread.Sleep(1);
            }
        }
        
		// Tested again because the retry loop can end with a failed handle; in that case the
		// method throws rather than returning an empty list.
		if ((int) snapshothandle > 0)
		{
            try
            {
                PROCESSENTRY32 pc;
                PROCESSENTRY32 pc2 = new PROCESSENTRY32();
                // A blank entry is serialized only to get a 564-byte (0x234) buffer whose first
                // field holds that size, which Process32First requires. Each native call below
                // then refills this same buffer.
                Byte[] arrayBytes = pc2.ToByteArray();
                int res = Process32First(snapshothandle, arrayBytes);
                // Each successful call returns 1; any other value, such as the one returned after
                // the last process, ends the walk.
                while (res == 1)
                {
                    pc = new PROCESSENTRY32(arrayBytes);
                    // The unsigned fields are narrowed to int. The PID is stored in the handle
                    // slot so that Kill can use it.
                    Process p = new Process(new IntPtr((int)pc.PID), pc.Name, (int)pc.ThreadCount, (int)pc.BaseAddress);
                    processarray.Add(p);
                    res = Process32Next(snapshothandle, arrayBytes);
                }
            }
            catch (Exception ex)
            {
                // Only the message text is carried into the new exception, prefixed with
                // "Exception: ".
                throw (new Exception("Exception: " + ex.Message));
            }

			CloseToolhelp32Snapshot(snapshothandle);
			
			return processarray;
		}
		else
			throw (new Exception("Unable to create snapshot"));
    }

    public static string GetRunningFilename()
    {


        string procName;
        try
        {
            // Any exception while reading the current process's main module path becomes the
            // literal string "err", so callers never see an exception from this method.
            procName = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
        }
        catch (Exception)
        {
            procName = "err";
        }


        return procName;
    }

    // API structures
    // Note: ToolHelp32 use unicode string form (wide character cache)
    private class PROCESSENTRY32
    {
        /// <summary>
        /// Byte offsets into the native PROCESSENTRY32 layout. From ExeFileOffset (36) to
        /// MemoryBaseOffset (556) there are 520 bytes, room for MAX_PATH (260) UTF-16 characters,
        /// and Size (564) ends just after the access key.
        /// </summary>
        const int SizeOffset = 0x0;
        const int UsageOffset = 0x004;
        const int ProcessIDOffset = 0x008;
        const int DefaultHeapIDOffset = 0x00C;
        const int ModuleIDOffset = 0x010;
        const int ThreadsOffset = 0x014; // count of threads
        const int ParentProcessIDOffset = 0x018;
        const int PriClassBaseOffset = 0x01C;
        const int dwFlagsOffset = 0x020;
        const int ExeFileOffset = 0x024; // WCHAR cache
        const int MemoryBaseOffset = 0x22C;
        const int AccessKeyOffset = 0x230;
        const int Size = 0x234;

        const int MAX_PATH = 260;

        public uint dwSize;
        public uint cntUsage;
        public uint th32ProcessID;
        public uint th32DefaultHeapID;
        public uint th32ModuleID;
        public uint cntThreads;
        public uint th32ParentProcessID;
        public long pcPriClassBase;
        public uint dwFlags;
        public string szExeFile;
        public uint th32MemoryBase;
        public uint th32AccessKey;

        public PROCESSENTRY32()
        {
        }
        // parsing from array
        public PROCESSENTRY32(Byte[] aData)
        {
            // Reads each field at its fixed offset, so the array must be at least Size bytes long,
            // as produced by ToByteArray and filled by the toolhelp calls.
            dwSize = GetUInt(aData, SizeOffset);
            cntUsage = GetUInt(aData, UsageOffset);
            th32ProcessID = GetUInt(aData, ProcessIDOffset);
            th32DefaultHeapID = GetUInt(aData, DefaultHeapIDOffset);
            th32ModuleID = GetUInt(aData, ModuleIDOffset);
            cntThreads = GetUInt(aData, ThreadsOffset);
            th32ParentProcessID = GetUInt(aData, ParentProcessIDOffset);
            pcPriClassBase = GetUInt(aData, PriClassBaseOffset);
            dwFlags = GetUInt(aData, dwFlagsOffset);
            // GetString's length is a byte count, so MAX_PATH here decodes the first 260 bytes of
            // the name area, which is 130 UTF-16 characters.
            szExeFile = GetString(aData, ExeFileOffset, MAX_PATH);
            th32MemoryBase = GetUInt(aData, MemoryBaseOffset);
            th32AccessKey = GetUInt(aData, AccessKeyOffset);
        }
        private static uint GetUInt(Byte[] aData, int Offset)
        {
            // BitConverter uses the machine's byte order, which matches the native struct because
            // the buffer is filled on the same device.
            return BitConverter.ToUInt32(aData, Offset);
        }
        private static void SetUInt(Byte[] aData, int Offset, int Value)
        {
            Byte[] bData = BitConverter.GetBytes(Value);
            Buffer.BlockCopy(bData, 0, aData, Offset, bData.Length);
        }
        private static ushort GetUShort(Byte[] aData, int Offset)
        {
            return BitConverter.ToUInt16(aData, Offset);
        }
        private static void SetUShort(Byte[] aData, int Offset, int Value)
        {
            Byte[] bData = BitConverter.GetBytes((short)Value);
            Buffer.BlockCopy(bData, 0, aData, Offset, bData.Length);
        }
        private static string GetString(Byte[] aData, int Offset, int Length)
        {
            string s = System.Text.Encoding.Unicode.GetString(aData, Offset, Length);
            return s;
        }
        private static void SetString(Byte[] aData, int Offset, string Value)
        {
            Byte[] bData = System.Text.Encoding.ASCII.GetBytes(Value);
            Buffer.BlockCopy(bData, 0, aData, Offset, bData.Length);
        }
        public Byte[] ToByteArray()
        {
            // Returns a new, zeroed buffer of Size (564) bytes with only dwSize written at offset
            // 0.
            Byte[] aData = new Byte[Size];
            SetUInt(aData, SizeOffset, Size);
            // Currently we don't need fill other members
            return aData;
        }

        // Properties
        public string Name
        {
            get
            {
                // Cuts the decoded text at its first NUL, so "app.exe" followed by NULs gives
                // "app.exe". The text must contain a NUL, because otherwise IndexOf returns -1 and
                // Substring throws.
                return szExeFile.Substring(0, szExeFile.IndexOf('\0'));
            }
        }
        public UInt64 PID
        {
            get
            {
                return th32ProcessID;
            }
        }
        public UInt64 BaseAddress
        {
            get
            {
                return th32MemoryBase;
            }
        }
        public UInt64 ThreadCount
        {
            get
            {
                return cntThreads;
            }
        }
    } // class PROCESSENTRY32

    /// <summary>
    /// CreateProcess fills this with the new process's handle and thread handle and their IDs.
    /// </summary>
    public class ProcessInfo
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public IntPtr ProcessID;
        public IntPtr ThreadID;
    }

}
