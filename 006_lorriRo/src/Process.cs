/*
 * Wraps Windows CE coredll and toolhelp calls for process work: starting an executable and
 * optionally blocking until it exits, finding a window by title, listing running processes,
 * terminating one, and reading the current executable's path. GetProcesses takes a Toolhelp
 * snapshot and walks it with Process32First and Process32Next through one reused byte buffer. It
 * decodes each entry with the nested PROCESSENTRY32 wrapper into a Process object. Kill then
 * reopens a listed process by the ID stored in that object's handle field. UpdaterConstants uses
 * GetRunningFilename to locate its settings file.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using lorriRo.Utils;
using System.Diagnostics;
using System.Threading;

public class Process
{	
	[DllImport("coredll.dll", SetLastError=true)]
	public static extern int GetModuleFileName(IntPtr hModule, byte[] lpFilename, int nSize);


	/// <summary>
	/// Kill compares OpenProcess's return against this value.
	/// </summary>
	private const int INVALID_HANDLE_VALUE = -1;
	private const int PROCESS_TERMINATE = 0x0001;
	/// <summary>
	/// Flag that makes CreateToolhelp32Snapshot include processes in the snapshot.
	/// </summary>
	private const int TH32CS_SNAPPROCESS = 0x00000002;


	private string processName;
	/// <summary>
	/// For objects built by GetProcesses this holds the process ID rather than an OS handle, which
	/// is why Kill casts it to int and passes it to OpenProcess as a PID.
	/// </summary>
	private IntPtr handle;
	private int threadCount;
	private int baseAddress;

	[DllImport("toolhelp.dll")]
	private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processid); 

	[DllImport("toolhelp.dll")]
	private static extern int CloseToolhelp32Snapshot(IntPtr handle);

	[DllImport("toolhelp.dll")]
	private static extern int Process32First(IntPtr handle, byte[] pe);
	[DllImport("toolhelp.dll")]
	private static extern int Process32Next(IntPtr handle, byte[] pe);

	[DllImport("coredll.dll")]
	private static extern IntPtr OpenProcess(int flags, bool fInherit, int PID);

	[DllImport("coredll.dll")]
	private static extern bool TerminateProcess(IntPtr handle, uint ExitCode);

	[DllImport("coredll.dll")]
	private static extern bool CloseHandle(IntPtr handle);

    [DllImport("coredll.dll")]
    public static extern bool SetForegroundWindow(IntPtr handle);

    // start fix 1500
    public class ProcessInfo 
	{
        public IntPtr hProcess;
        public IntPtr hThread;
        public IntPtr ProcessID;
        public IntPtr ThreadID;

        public ProcessInfo() { }
    } 
    [DllImport("CoreDll.DLL", SetLastError=true)]
        static extern int CreateProcess( string imageName, string cmdLine, IntPtr lpProcessAttributes,
        IntPtr lpThreadAttributes, int boolInheritHandles, int dwCreationFlags,
        IntPtr lpEnvironment, IntPtr lpszCurrentDir, byte[] si, ProcessInfo pi );
        
      [DllImport("coredll")]
        static extern uint WaitForSingleObject( IntPtr handle, uint dwMilliseconds );

        [DllImport("coredll.dll", SetLastError=true)]
        static extern int GetExitCodeProcess( IntPtr handle, ref int lpExitCode );

    [DllImport("coredll.dll")]
        static extern IntPtr  FindWindow(string className, string windowName);
        
    /// <summary>
    /// Starts filename with the given parameters, default security attributes, no inherited handles
    /// and creation flags 0, passing the 128-byte zeroed array as the startup-info block. When
    /// waitForExit is true it blocks with an infinite timeout (0xFFFFFFFF) until the process ends,
    /// reads its exit code, and closes both the process and thread handles that CreateProcess wrote
    /// into pi.
    /// </summary>
    public static void LaunchApp(string filename, string paramaters, bool waitForExit)
    {
        ProcessInfo pi = new ProcessInfo();
        byte[] si = new byte[128];
        CreateProcess(filename, paramaters, IntPtr.Zero, IntPtr.Zero, 0, 0, IntPtr.Zero , IntPtr.Zero, si, pi );
        if (waitForExit)
        {
          WaitForSingleObject( pi.hProcess, 0xFFFFFFFF );
          int exitCode = 0;
          GetExitCodeProcess(pi.hProcess, ref exitCode);
          CloseHandle( pi.hProcess );
          CloseHandle( pi.hThread );
        }
    }
    
    /// <summary>
    /// Passing null as the class name makes FindWindow match on the window title alone; it returns
    /// IntPtr.Zero when no window matches.
    /// </summary>
    public static IntPtr FindWindowByName(string windowName)
    {
        return FindWindow(null, windowName);
    }
    // end fix 1500

    #region managed wrapper for the structure
    private class PROCESSENTRY32
    {
        /// <summary>
        /// Byte offsets of the native PROCESSENTRY32 layout: nine 4-byte fields fill bytes 0 to 35,
        /// and the exe name takes MAX_PATH UTF-16 characters (260 × 2 = 520 bytes) from 36 to 555.
        /// MemoryBase follows at 556 and AccessKey at 560, giving Size 564.
        /// </summary>
        private const int SizeOffset = 0;
        private const int UsageOffset = 4;
        private const int ProcessIDOffset = 8;
        private const int DefaultHeapIDOffset = 12;
        private const int ModuleIDOffset = 16;
        private const int ThreadsOffset = 20;
        private const int ParentProcessIDOffset = 24;
        private const int PriClassBaseOffset = 28;
        private const int dwFlagsOffset = 32;
        private const int ExeFileOffset = 36;
        private const int MemoryBaseOffset = 556;
        private const int AccessKeyOffset = 560;
        private const int Size = 564;
        private const int MAX_PATH = 260;

        public UInt32 dwSize;
        public UInt32 cntUsage;
        public UInt32 th32ProcessID;
        public UInt32 th32DefaultHeapID;
        public UInt32 th32ModuleID;
        public UInt32 cntThreads;
        public UInt32 th32ParentProcessID;
        public Int64 pcPriClassBase;
        public UInt32 dwFlags;
        public string szExeFile;
        //MAX_PATH = 260 
        public UInt32 th32MemoryBase;
        public UInt32 th32AccessKey;


        public PROCESSENTRY32()
        {
        }

        /// <summary>
        /// Copies every value out of the buffer here, so the caller can let Process32Next overwrite
        /// the same buffer without changing entries already built.
        /// </summary>
        public PROCESSENTRY32(byte[] aData)
        {
            dwSize = GetUInt(aData, SizeOffset);
            cntUsage = GetUInt(aData, UsageOffset);
            th32ProcessID = GetUInt(aData, ProcessIDOffset);
            th32DefaultHeapID = GetUInt(aData, DefaultHeapIDOffset);
            th32ModuleID = GetUInt(aData, ModuleIDOffset);
            cntThreads = GetUInt(aData, ThreadsOffset);
            th32ParentProcessID = GetUInt(aData, ParentProcessIDOffset);
            pcPriClassBase = GetUInt(aData, PriClassBaseOffset);
            dwFlags = GetUInt(aData, dwFlagsOffset);
            szExeFile = GetString(aData, ExeFileOffset, MAX_PATH);
            th32MemoryBase = GetUInt(aData, MemoryBaseOffset);
            th32AccessKey = GetUInt(aData, AccessKeyOffset);

        }

        // Helper functions for translating from unmanaged structure

        static private uint GetUInt(byte[] aData, int Offset)
        {
            return BitConverter.ToUInt32(aData, Offset);
        }

        static private void SetUInt(byte[] aData, int Offset, int Value)
        {
            Byte[] Temp = BitConverter.GetBytes((Int32)Value);
            System.Buffer.BlockCopy(Temp, 0, aData, Offset, Temp.Length);
        }

        static private ushort GetUShort(byte[] aData, int Offset)
        {
            return BitConverter.ToUInt16(aData, Offset);
        }

        static private void SetUShort(byte[] aData, int Offset, int Value)
        {
            Byte[] Temp = BitConverter.GetBytes((Int16)Value);
            System.Buffer.BlockCopy(Temp, 0, aData, Offset, Temp.Length);
        }

        static private string GetString(byte[] aData, int Offset, int Length)
        {
            string Temp = System.Text.Encoding.Unicode.GetString(aData, Offset, Length);
            return Temp;
        }

        static private void SetString(byte[] aData, int Offset, string Value)
        {
            Byte[] Temp = System.Text.Encoding.ASCII.GetBytes(Value);
            System.Buffer.BlockCopy(Temp, 0, aData, Offset, Temp.Length);
        }

        /// <summary>
        /// Only dwSize is written, set to 564, because Process32First needs the structure size
        /// filled in before it writes the rest; all other bytes stay zero.
        /// </summary>
        public byte[] ToByteArray()
        {
            byte[] Temp = new byte[Size];
            SetUInt(Temp, SizeOffset, Size);
            return Temp;
        }


        /// <summary>
        /// Cuts the decoded name at the first null character. The decoded text must contain one,
        /// because IndexOf returning -1 makes Substring throw ArgumentOutOfRangeException.
        /// </summary>
        public string Name {
			get{ 
				return szExeFile.Substring(0, szExeFile.IndexOf('\0'));
			}
		}


		public ulong PID {
			get{ return th32ProcessID; }
		}

		public ulong BaseAddress {
			get{return th32MemoryBase;}
		}

		public ulong ThreadCount {
			get{return cntThreads;}
		}
    }

    #endregion


    /// <summary>
    /// Called only from GetProcesses, which passes the PID wrapped in an IntPtr as id.
    /// </summary>
    private Process(IntPtr id, string procname, int threadcount,
		int baseaddress){
		handle = id;
		processName = procname;
		threadCount = threadcount;
		baseAddress = baseaddress;
	}
	
	public Process(){}
	
	
	public  override string ToString(){
		return processName;
	}

	public int BaseAddress{
		get{
			return baseAddress;
		}
	}
	public int ThreadCount{
		get{
			return threadCount;
		}
	}
	public IntPtr Handle{
		get{
			return handle;
		}
	}
	public string ProcessName{
		get{
			return processName;
		}
	}

	

	/// <summary>
	/// Opens the process for termination using the ID held in handle, ends it with exit code 0 and
	/// closes the handle it opened. Only a return of -1 from OpenProcess is treated as failure.
	/// </summary>
	public void Kill(){
		IntPtr p = OpenProcess( PROCESS_TERMINATE, false, (int) handle);
		if( p != (IntPtr)INVALID_HANDLE_VALUE){
			TerminateProcess(p, 0);
			CloseHandle(p);
		}
	}

	public static List<Process> GetProcesses()
	{
		List<Process> plist = new List<Process>();
        // begin fix 1680
        // Small fix for issue of getting invalid handle back from CreateToolhelp32Snapshot
        // in some cases involving the registration UpdaterCallback() being called
        // by the cab installer during initialization.  Small retry fix seems to
        // handle it okay.  Waits for up to 10ms (in total) to get a valid handle.
        IntPtr snapshot;
        // Makes up to 11 snapshot attempts with a 1 ms sleep between them: counter reaches 11 on
        // the eleventh failure and ends the loop after 10 sleeps.
        int counter = 0;
        while (true)
        {
            snapshot = Process.CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
            // Casting to int and testing > 0 treats both a zero handle and INVALID_HANDLE_VALUE
            // (-1) as failure.
            if ((int)snapshot > 0) break;
            counter++;
            if (counter > 10) break;
            Thread.Sleep(1);
        }
        // end fix 1680
        if ((int)snapshot > 0) {
			try{
				// One buffer is reused for the whole walk, with dwSize already set.
				byte[] bproc = new PROCESSENTRY32().ToByteArray();
				int result = Process32First(snapshot, bproc);
				
				// The toolhelp calls return 1 while an entry was copied, and any other value ends
				// the walk.
				while(result == 1){
					PROCESSENTRY32 pe32 = new PROCESSENTRY32(bproc);
					Process p = new Process( new IntPtr((int) pe32.PID), 
						pe32.Name, (int)pe32.ThreadCount, (int)pe32.BaseAddress);
					
					plist.Add(p);
					result = Process32Next(snapshot, bproc);
				}
			}
			catch( Exception ex)
			{
			  // Rewraps the error with only its message, so the original exception type and stack
			  // trace do not reach the caller.
			  throw new Exception("Exception: " + ex.Message);
			}
			CloseToolhelp32Snapshot(snapshot);
			return plist;
			
		}
        else
        {
            // Reached only after all retry attempts returned an invalid snapshot.
            throw new Exception("Unable to create snapshot");
        }
    }

	public static string GetRunningFilename( )
	{
		try
		{
			// 1024 bytes hold 512 UTF-16 characters, matching the size passed in characters. nRet
			// counts characters, so nRet * 2 bytes are decoded. A zero module handle asks for the
			// current process's executable. The method returns an empty string when the call
			// reports zero characters, and "err" on any exception.
			byte[] filenameBuf = new byte[1024];
			int nRet = GetModuleFileName (IntPtr.Zero, filenameBuf, 512);	// TCHAR
			if(nRet > 0)
			{
			string s = System.Text.Encoding.Unicode.GetString(filenameBuf, 0, nRet * 2);
				return s;
			}
			
				return "";
		}
		catch (Exception)
		{
			return "err";
		}
    }

}
