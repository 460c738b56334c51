using System;
using System.Runtime.InteropServices;

namespace MessageQueueing
{
	/// <summary>
	/// Win32 API (kernel32.dll) の宣言
	/// </summary>
	internal static class NativeMethods
	{
		// #define OPEN_EXISTING                    3
		internal const UInt32 OPEN_EXISTING = 3;

		/// <summary>
		/// CreateFile
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		internal static extern IntPtr CreateFile(string lpFileName, UInt32 dwDesiredAccess, UInt32 dwShareMode, IntPtr lpSecurityAttributes, UInt32 dwCreationDisposition, UInt32 dwFlagsAndAttributes, IntPtr hTemplateFile);

		/// <summary>
		/// ReadFile
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern bool ReadFile(IntPtr hFile, byte[] lpBuffer, UInt32 nNumberOfBytesToRead, ref UInt32 lpNumberOfBytesRead, IntPtr lpOverlapped);

		/// <summary>
		/// WriteFile
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern bool WriteFile(IntPtr hFile, byte[] lpBuffer, UInt32 nNumberOfBytesToWrite, ref UInt32 lpNumberOfBytesWritten, IntPtr lpOverlapped);

		/// <summary>
		/// CloseHandle
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern bool CloseHandle(IntPtr hObject);
	}
}
