/*
 * Wraps the client end of a Windows named pipe, opened either for reading only or for writing
 * only, and moves ints, longs, doubles, byte arrays and strings through it. Numbers travel as
 * their raw BitConverter bytes, while byte arrays and strings travel as a four-byte length
 * followed by the payload, split into 4096-byte pieces when longer. No type markers are written,
 * so the reader must call the Read methods in the same order as the writer called the matching
 * Write overloads. Dispose closes the pipe handle.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.ComponentModel;

namespace MessageQueueing
{
	/// <summary>
	/// Summary description for MessageQueue.
	/// </summary>
	public class MessageQueue : IDisposable
	{
		#region Win32 API wrapper methods

		// #define GENERIC_READ                     (0x80000000L)
		private const UInt32 GENERIC_READ = 0x80000000;
		// #define GENERIC_WRITE                    (0x40000000L)
		private const UInt32 GENERIC_WRITE = 0x40000000;

		#endregion

		/// <summary>
		/// Named Pipe Handle
		/// </summary>
		private IntPtr handle;


		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="name">パイプ名</param>
		/// <param name="read">TRUE=受信専用、FALSE=送信専用</param>
		public MessageQueue(string name, bool read)
		{
			// With OPEN_EXISTING this connects to a pipe named \\.\pipe\name that a server has
			// already created, and it does not create one; the read flag picks GENERIC_READ or
			// GENERIC_WRITE, so each instance carries one direction only.
			handle = NativeMethods.CreateFile(
				"\\\\.\\pipe\\" + name,
				read ? GENERIC_READ : GENERIC_WRITE,
				0,
				IntPtr.Zero,
				NativeMethods.OPEN_EXISTING,
				0,
				IntPtr.Zero);
			// CreateFile signals failure with INVALID_HANDLE_VALUE (-1), which is turned into a
			// Win32Exception built from the last Win32 error.
			if (handle.ToInt32() == -1)
			{
				int winErr = Marshal.GetLastWin32Error();
				throw new Win32Exception(winErr);
			}
		}

		/// <summary>
		/// Shared by the read and write calls: a false result from ReadFile or WriteFile becomes a
		/// Win32Exception with the last error code.
		/// </summary>
		private void CheckReturnValue(bool returnValue)
		{
			if (!returnValue)
			{
				int winErr = Marshal.GetLastWin32Error();
				throw new Win32Exception(winErr);
			}
		}


		/// <summary>
		/// GetByteArray
		/// </summary>
		public byte[] ReadByteArray()
		{
			UInt32 nBytesRead = 0;
			// Reads the four-byte length prefix that Write(byte[]) sends ahead of the payload.
			int i = this.ReadInt32();
			if (i < 0)
			{
				throw new InvalidDataException();
			}
			// Longer payloads are gathered in reads of at most 4096 bytes, and the remaining count
			// drops by the bytes actually read; for example, 10000 gives reads of 4096, 4096 and
			// 1808.
			if (i > 4096)
			{
				using (MemoryStream stream = new MemoryStream())
				{
					byte[] buffer = new byte[4096];
					while (i > 0)
					{
						int k = i > 4096 ? 4096 : i;
						CheckReturnValue(NativeMethods.ReadFile(handle, buffer, (uint)k, ref nBytesRead, IntPtr.Zero));
						stream.Write(buffer, 0, (int)nBytesRead);
						i -= (int)nBytesRead;
					}
					return stream.ToArray();
				}
			}
			// A length of zero returns an empty array without calling ReadFile, matching a writer
			// that sent only the prefix.
			byte[] bytes = new byte[i];
			if (i > 0)
			{
				CheckReturnValue(NativeMethods.ReadFile(handle, bytes, (UInt32)bytes.Length, ref nBytesRead, IntPtr.Zero));
			}
			return bytes;
		
		}

		/// <summary>
		/// GetDouble
		/// </summary>
		public double ReadDouble()
		{
			UInt32 nBytesRead = 0;
			byte[] bytes = new byte[MessageQueue.sizeOfDouble];
			bool rc = NativeMethods.ReadFile(handle, bytes, (uint)bytes.Length, ref nBytesRead, IntPtr.Zero);
			double result = BitConverter.ToDouble(bytes, 0);
			CheckReturnValue(rc);
			return result;
		}

		/// <summary>
		/// GetInt
		/// </summary>
		public int ReadInt32()
		{
			UInt32 nBytesRead = 0;
			byte[] bytes = new byte[MessageQueue.sizeOfInt];
			bool rc = NativeMethods.ReadFile(handle, bytes, (uint)bytes.Length, ref nBytesRead, IntPtr.Zero);
			int result = BitConverter.ToInt32(bytes, 0);
			CheckReturnValue(rc);
			return result;
		}

		/// <summary>
		/// GetLong
		/// </summary>
		public long ReadInt64()
		{
			UInt32 nBytesRead = 0;
			byte[] bytes = new byte[MessageQueue.sizeOfLong];
			bool rc = NativeMethods.ReadFile(handle, bytes, (uint)bytes.Length, ref nBytesRead, IntPtr.Zero);
			long result = BitConverter.ToInt64(bytes, 0);
			CheckReturnValue(rc);
			return result;
		}

		/// <summary>
		/// GetString
		/// </summary>
		public string ReadString()
		{
			// Decodes the bytes as UTF-16 little-endian, the encoding Write(string) uses.
			byte[] bytes = this.ReadByteArray();
			return Encoding.Unicode.GetString(bytes, 0, bytes.Length);
		}


		/// <summary>
		/// Int送信
		/// </summary>
		public void Write(int i)
		{
			UInt32 nBytesWritten = 0;
			byte[] bytes = BitConverter.GetBytes(i);
			bool rc = MessageQueueing.NativeMethods.WriteFile(handle, bytes,(UInt32) bytes.Length, ref nBytesWritten , IntPtr.Zero);
			CheckReturnValue(rc);
		}

		/// <summary>
		/// Long送信
		/// </summary>
		public void Write(long i)
		{
			UInt32 nBytesWritten = 0;
			byte[] bytes = BitConverter.GetBytes(i);
			bool rc = MessageQueueing.NativeMethods.WriteFile(handle, bytes,(UInt32) bytes.Length, ref nBytesWritten , IntPtr.Zero);
			CheckReturnValue(rc);
		}

		/// <summary>
		/// Double送信
		/// </summary>
		public void Write(double dbl)
		{
			UInt32 nBytesWritten = 0;
			byte[] bytes = BitConverter.GetBytes(dbl);
			bool rc = MessageQueueing.NativeMethods.WriteFile(handle, bytes,(UInt32) bytes.Length, ref nBytesWritten , IntPtr.Zero);
			CheckReturnValue(rc);
		}

		/// <summary>
		/// Byte配列送信
		/// </summary>
		public void Write(byte[] bytes)
		{
			UInt32 nBytesWritten = 0;
			// The length goes out first as an int so ReadByteArray knows how many bytes follow.
			int i = bytes.Length;
			//Int送信
			this.Write(i);
			//4K Over
			if(i > 4096)   
			{
				int position = 0;
				byte[] buffer = new byte[4096];
				// Each pass copies up to 4096 bytes into the buffer and sends only k of them; for
				// 10000 bytes the sends are 4096, 4096 and 1808.
				while( i > 0 )
				{
					int k = i > 4096 ? 4096 : i;
					Buffer.BlockCopy(bytes, position, buffer, 0, k);
					CheckReturnValue(MessageQueueing.NativeMethods.WriteFile(handle, buffer,(uint) k , ref nBytesWritten , IntPtr.Zero) );
					position += 4096;
					i -= 4096;
				}
			}
			else if (i > 0)
			{
				// Empty arrays skip this call, so only the zero length prefix is sent.
				CheckReturnValue(MessageQueueing.NativeMethods.WriteFile(handle, bytes,(uint) i , ref nBytesWritten , IntPtr.Zero) );
			}
		}

		/// <summary>
		/// String送信
		/// </summary>
		public void Write(string s)
		{
			byte[] bytes = System.Text.Encoding.Unicode.GetBytes(s);
			this.Write(bytes);
		}


		#region IDisposable メンバ

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			// The disposing flag is not consulted; the handle is closed whenever it is non-zero.
			if (handle != IntPtr.Zero)
			{
				NativeMethods.CloseHandle(handle);
			}
		}

		#endregion

		private static readonly int sizeOfChar = Marshal.SizeOf(typeof(char));
		/// <summary>
		/// These marshaled sizes set the buffer lengths for the fixed-size reads: 4 bytes for int,
		/// 8 for long and double.
		/// </summary>
		private static readonly int sizeOfInt = Marshal.SizeOf(typeof(int));
		private static readonly int sizeOfLong = Marshal.SizeOf(typeof(long));
		private static readonly int sizeOfDouble = Marshal.SizeOf(typeof(double));
	}
}
