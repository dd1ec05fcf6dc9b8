/*
 * Opens a handle to the first running process that matches a name, with read and/or write rights
 * taken from the AccessMode flags, then copies bytes into and out of that process's address space.
 * Every typed read reduces to Read, which calls ReadBytesIntoArray, and every write reduces to
 * WriteBytesOutOfArray. Overloads that take a Pointer first turn its offset chain into a single
 * address in GetEffectiveAddress. Open or TryOpen must succeed before any read or write. The
 * handle in procHandle is released by Dispose, by the finalizer, by a later Open, or when a failed
 * read or write finds the process gone. After Dispose, every public member throws ObjectDisposedException.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace MemoryUtil
{
	// Provides interop with Kernel32 to read and write external process memory.
	public class ProcessMemory : IDisposable
	{
		#region Imported Externals

		// Imports the OpenProcess function from Kernel32. Returns NULL on failure.
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern IntPtr OpenProcess(int dwDesiredAccess, bool bInheritHandle, int dwProcessId);

		// Imports the ReadProcessMemory function from Kernel32. Returns false on failure.
		/// <param name="hProcess">Handle to the process to read from.</param>
		/// <param name="lpBaseAddress">Base address to read from.</param>
		/// <param name="lpBuffer">Buffer to read into, and size to read.</param>
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool ReadProcessMemory(int hProcess, UInt32 lpBaseAddress, [Out] out byte lpBuffer, int dwSize, ref int lpNumberOfBytesRead);

		// Imports the WriteProcessMemory function from Kernel32. Returns false on failure.
		/// <param name="hProcess">Handle to the process to write to.</param>
		/// <param name="lpBaseAddress">Base address to write to.</param>
		/// <param name="lpBuffer">Buffer containing the bytes to write, and number of bytes to write from it.</param>
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool WriteProcessMemory(int hProcess, UInt32 lpBaseAddress, [In] ref byte lpBuffer, int dwSize, ref int lpNumberOfBytesWritten);

		// Imports the CloseHandle function from Kernel32. Returns false on failure.
		[DllImport("kernel32.dll")]
		private static extern bool CloseHandle(int handle);

		#endregion

		#region OpenProcess() Access Modes

		// OpenProcess() dwDesiredAccess required to operate on this process.

		// Minimum constant required to read from the process.
		private const int PROCESS_VM_READ = 0x0010; // 16

		// Minimum constant required to write to the process.
		private const int PROCESS_VM_WRITE = 0x0020; // 32

		// Constant required by MSDN to be included whenever writing to the process.
		private const int PROCESS_VM_OPERATION = 0x0008; // 8

		#endregion

		#region Public Properties

		// Gets the process name this ProcessMemory accesses.
		public string ProcessName { get; private set; }

		// Gets the access mode used to open the process.
		public AccessMode AccessMode { get; private set; }

		// Returns true if the process is currently open, false if otherwise.
		public bool IsOpen
		{
			// procHandle starts as IntPtr.Zero, and OpenProcess returns zero on failure, so a
			// nonzero value means a live handle; FixupOpenState sets it back to zero when it
			// closes the handle.
			get { return procHandle.ToInt32() != 0; }
		}

		#endregion

		#region Public Methods

		// Initializes a new instance of the ProcessMemory class.
		public ProcessMemory(string processName, AccessMode mode)
		{
			// The constructor only stores settings and does not look for the process; nothing is
			// opened until Open or TryOpen runs.
			this.ProcessName = processName;
			this.AccessMode = mode;
		}

		// Tests opening the process - returns true if successful, false if otherwise.
		public bool TryOpen()
		{
			CheckThrowObjectDisposed();

			// Any exception from Open is swallowed, whether the process is missing or access is
			// denied, and the result is reported only through IsOpen.
			try
			{
				Open();
			}
			catch (Exception)
			{
			}

			return IsOpen;
		}

		// Opens the process. Throws an exception if the process could not be opened.
		public void Open()
		{
			CheckThrowObjectDisposed();

			// Attempt to find the process by name.
			Process foundProcess;
			// When several processes share the name, TryFindProcess takes the first one that
			// Process.GetProcessesByName returns.
			if (!TryFindProcess(ProcessName, out foundProcess))
			{
				throw new Exception("Process \"" + ProcessName + "\" could not be found.");
			}

			// Find which constants to use to open the process.
			int openMode = 0;
			// Each flag adds its access rights: Read alone gives 0x10, Write alone gives 0x08 |
			// 0x20 = 0x28, and Read | Write gives 0x38. An AccessMode with neither flag set asks
			// OpenProcess for no rights at all.
			if ((AccessMode & AccessMode.Read) == AccessMode.Read)
			{
				openMode |= PROCESS_VM_READ;
			}
			if ((AccessMode & AccessMode.Write) == AccessMode.Write)
			{
				openMode |= PROCESS_VM_OPERATION | PROCESS_VM_WRITE;
			}

			// A handle from an earlier Open is closed before it is replaced.
			if (IsOpen)
			{
				CloseHandle(procHandle.ToInt32());
			}

			// Open the process, obtaining a handle pointer to it.
			procHandle = OpenProcess(openMode, false, foundProcess.Id);

			// Because the import sets SetLastError = true, Marshal.GetLastWin32Error holds the
			// code that OpenProcess recorded, and the exception carries it.
			if (!IsOpen)
			{
				throw new Win32Exception(Marshal.GetLastWin32Error(), "Process \"" + ProcessName + "\" could not be opened with the requested access mode.");
			}
		}

		// Attempts to read a UTF-16LE null-terminated string up to the specified maximum length, starting at the effective address of the pointer.
		public string ReadNullTerminatedString(Pointer pointer, int maxLength)
		{
			CheckThrowObjectDisposed();

			// Start at the effective address, then read all the bytes forward.
			UInt32 address = GetEffectiveAddress(pointer);

			// Create temporary buffer and iteratively read bytes into it.
			byte[] bytes = new byte[2];
			StringBuilder result = new StringBuilder();

			// maxLength counts characters, and each one takes two bytes, so the loop visits byte
			// offsets 0, 2, 4 and so on. For example, maxLength 3 reads at offsets 0, 2 and 4. The
			// comparison is done as long, so a zero or negative maxLength runs no iterations and
			// returns an empty string.
			for (UInt32 offset = 0; offset < maxLength * 2; offset += 2)
			{
				// Only one two-byte character is requested per system call, so no memory past the
				// terminator is ever read.
				ReadBytesIntoArray(address + offset, ref bytes);

				// Convert the bytes directly to a character (assuming Unicode).
				char readChar = BitConverter.ToChar(bytes, 0);

				// If we reach a null-terminating character, we're done.
				if (readChar == '\0')
				{
					break;
				}

				// Otherwise, the character was valid, and we add it.
				result.Append(readChar);
			}

			// When maxLength characters are read without finding a zero character, the text is
			// returned cut short with no error; a terminator found earlier is never included.
			return result.ToString();
		}

		// Reads one byte from the external process and returns it.
		public byte ReadByte(Pointer pointer)
		{
			CheckThrowObjectDisposed();

			// Read always returns an array exactly numBytes long, so index 0 exists.
			return Read(pointer, sizeof(byte))[0];
		}

		// Reads one signed byte from the external process and returns it.
		public sbyte ReadSByte(Pointer pointer)
		{
			CheckThrowObjectDisposed();

			// In the default unchecked context, the cast reinterprets the bits, so a stored 0xFF
			// is returned as -1.
			return (sbyte)Read(pointer, sizeof(sbyte))[0];
		}

		// Reads a 16-bit character from the external process and returns it.
		public char ReadChar(Pointer pointer)
		{
			CheckThrowObjectDisposed();

			// BitConverter decodes in the machine's byte order, which is little-endian on x86, the
			// same layout the target process stores its values in.
			return BitConverter.ToChar(Read(pointer, sizeof(char)), 0);
		}

		// Reads an unsigned 16-bit integer (ushort) from the external process and returns it.
		public UInt16 ReadUInt16(Pointer pointer)
		{
			CheckThrowObjectDisposed();

			return BitConverter.ToUInt16(Read(pointer, sizeof(UInt16)), 0);
		}

		// Reads a signed 16-bit integer (short) from the external process and returns it.
		public Int16 ReadInt16(Pointer pointer)
		{
			CheckThrowObjectDisposed();

			return BitConverter.ToInt16(Read(pointer, sizeof(Int16)), 0);
		}

		// Reads a signed 32-bit integer (int) from the external process and returns it.
		public Int32 ReadInt32(Pointer pointer)
		{
			CheckThrowObjectDisposed();

			return BitConverter.ToInt32(Read(pointer, sizeof(Int32)), 0);
		}

		// Reads an unsigned 32-bit integer (uint) from the external process and returns it.
		public UInt32 ReadUInt32(Pointer pointer)
		{
			CheckThrowObjectDisposed();

			return BitConverter.ToUInt32(Read(pointer, sizeof(UInt32)), 0);
		}

		// Reads a signed 64-bit integer from the external process and returns it.
		public Int64 ReadInt64(Pointer pointer)
		{
			CheckThrowObjectDisposed();

			return BitConverter.ToInt64(Read(pointer, sizeof(Int64)), 0);
		}

		// Reads an unsigned 64-bit integer from the external process and returns it.
		public UInt64 ReadUInt64(Pointer pointer)
		{
			CheckThrowObjectDisposed();

			return BitConverter.ToUInt64(Read(pointer, sizeof(UInt64)), 0);
		}

		// Reads a 32-bit floating point number from the external process and returns it.
		public float ReadSingle(Pointer pointer)
		{
			CheckThrowObjectDisposed();

			return BitConverter.ToSingle(Read(pointer, sizeof(float)), 0);
		}

		// Reads an array of bytes the specified length from the external process and returns it.
		public byte[] Read(Pointer pointer, int numBytes)
		{
			CheckThrowObjectDisposed();

			byte[] bytes = new byte[numBytes];
			// The Pointer's chain is resolved with separate reads before the data read. A failure
			// at any step throws before the requested bytes are touched.
			ReadBytesIntoArray(GetEffectiveAddress(pointer), ref bytes);
			return bytes;
		}

		// Attempts to read a UTF-16LE null-terminated string up to the specified maximum length.
		public string ReadNullTerminatedString(UInt32 address, int maxLength)
		{
			CheckThrowObjectDisposed();

			// Create a temporary buffer that we'll read bytes into.
			byte[] bytes = new byte[2];

			// The string we'll ultimately return.
			StringBuilder result = new StringBuilder();

			// This loop is the same character-by-character scan as the Pointer overload, but it
			// starts directly at the given address with no chain resolution.
			for (UInt32 offset = 0; offset < maxLength * 2; offset += 2)
			{
				ReadBytesIntoArray(address + offset, ref bytes);

				// Convert the bytes directly to a character (assuming Unicode).
				char readChar = BitConverter.ToChar(bytes, 0);

				// If we reach a null-terminating character, we're done.
				if (readChar == '\0')
				{
					break;
				}

				// Otherwise, the character was valid, and we add it.
				result.Append(readChar);
			}

			return result.ToString();
		}

		// Reads one byte from the external process and returns it.
		public byte ReadByte(UInt32 address)
		{
			CheckThrowObjectDisposed();

			return Read(address, sizeof(byte))[0];
		}

		// Reads one signed byte from the external process and returns it.
		public sbyte ReadSByte(UInt32 address)
		{
			CheckThrowObjectDisposed();

			return (sbyte)Read(address, sizeof(sbyte))[0];
		}

		// Reads a 16-bit character from the external process and returns it.
		public char ReadChar(UInt32 address)
		{
			CheckThrowObjectDisposed();

			return BitConverter.ToChar(Read(address, sizeof(char)), 0);
		}

		// Reads a 16-bit signed integer (short) from the external process and returns it.
		public Int16 ReadInt16(UInt32 address)
		{
			CheckThrowObjectDisposed();

			return BitConverter.ToInt16(Read(address, sizeof(Int16)), 0);
		}

		// Reads a 16-bit unsigned integer (ushort) from the external process and returns it.
		public UInt16 ReadUInt16(UInt32 address)
		{
			CheckThrowObjectDisposed();

			return BitConverter.ToUInt16(Read(address, sizeof(UInt16)), 0);
		}

		// Reads a 32-bit signed integer from the external process and returns it.
		public Int32 ReadInt32(UInt32 address)
		{
			CheckThrowObjectDisposed();

			return BitConverter.ToInt32(Read(address, sizeof(Int32)), 0);
		}

		// Reads a 32-bit unsigned integer from the external process and returns it.
		public UInt32 ReadUInt32(UInt32 address)
		{
			CheckThrowObjectDisposed();

			return BitConverter.ToUInt32(Read(address, sizeof(UInt32)), 0);
		}

		// Reads a 64-bit signed integer from the external process and returns it.
		public Int64 ReadInt64(UInt32 address)
		{
			CheckThrowObjectDisposed();

			return BitConverter.ToInt64(Read(address, sizeof(Int64)), 0);
		}

		// Reads a 64-bit unsigned integer from the external process and returns it.
		public UInt64 ReadUInt64(UInt32 address)
		{
			CheckThrowObjectDisposed();

			return BitConverter.ToUInt64(Read(address, sizeof(UInt64)), 0);
		}

		// Reads a 32-bit floating point number from the external process and returns it.
		public float ReadSingle(UInt32 address)
		{
			CheckThrowObjectDisposed();

			return BitConverter.ToSingle(Read(address, sizeof(float)), 0);
		}

		// Reads an array of bytes of the specified length from the external process and returns it.
		public byte[] Read(UInt32 address, int numBytes)
		{
			CheckThrowObjectDisposed();

			byte[] bytes = new byte[numBytes];
			ReadBytesIntoArray(address, ref bytes);
			return bytes;
		}

		// Writes the values of an array of bytes to the process, at the effective address of the specified Pointer.
		public void Write(Pointer pointer, byte[] bytes)
		{
			CheckThrowObjectDisposed();

			// Resolving the effective address only reads memory; the sole write goes to the final
			// address.
			WriteBytesOutOfArray(GetEffectiveAddress(pointer), bytes);
		}

		// Writes the values of an array of bytes to the process.
		public void Write(UInt32 address, byte[] bytes)
		{
			CheckThrowObjectDisposed();

			WriteBytesOutOfArray(address, bytes);
		}

		#endregion

		#region Private Methods

		// Gets the effective address, traversing pointers until reaching the final destination.
		private UInt32 GetEffectiveAddress(Pointer pointer)
		{
			// Temporary buffer to store little-endian pointer bytes returned from Process.
			byte[] bytes = new byte[sizeof(UInt32)];
			// With no offsets, Address is returned unchanged and nothing is read. Worked example:
			// Address 0x1000 with offsets [0x10, 4] first reads the uint at 0x1000, say 0x2000,
			// giving 0x2010. It then reads the uint at 0x2010, say 0x3000, and returns 0x3004. The
			// last offset is added but never dereferenced. A negative offset cast to UInt32 wraps
			// around, so adding it subtracts: -8 lands 8 bytes below. Each pointer is read as 4
			// bytes.
			UInt32 effectiveAddress = pointer.Address;

			// Traverse the path to the end of the pointer, essentially dereferencing along the way.
			foreach (int offset in pointer.PointerOffsets)
			{
				ReadBytesIntoArray(effectiveAddress, ref bytes);

				// We've just read the next piece of the pointer, convert it into a uint address, then point to the next offset from that address.
				effectiveAddress = BitConverter.ToUInt32(bytes, 0) + (UInt32)offset;
			}

			return effectiveAddress;
		}

		// Reads bytes out of the process and into the array.
		private void ReadBytesIntoArray(UInt32 address, ref byte[] bytes)
		{
			// Sometimes Win32's ReadProcessMemory returns less bytes than requested, so we need to loop until we read all of them.
			int totalBytesRead = 0;

			// With a zero-length array the loop never runs and no system call is made.
			while (totalBytesRead != bytes.Length)
			{
				int bytesRead = 0;

				if (!ReadProcessMemory(procHandle.ToInt32(), address + (UInt32)totalBytesRead, out bytes[totalBytesRead], bytes.Length - totalBytesRead, ref bytesRead))
				{
					// The error code is captured before FixupOpenState runs its process lookup, so
					// the exception reports the code from the failed read rather than anything
					// left by the cleanup.
					int error = Marshal.GetLastWin32Error();

					// There was a read error. If the process was closed while trying to read it, we may not have access (and it's now closed), so make sure the handle is closed if applicable.
					FixupOpenState();

					// Now throw the exception.
					throw new Win32Exception(error, "An error occurred while reading the process's memory.");
				}

				// bytesRead is the count reported for this call alone; the next call's source
				// address and its place in the array move forward by the running total.
				totalBytesRead += bytesRead;
			}
		}

		// Writes the values of an array of bytes to the process.
		private void WriteBytesOutOfArray(UInt32 address, byte[] bytes)
		{
			// Sometimes Win32's WriteProcessMemory writes less bytes than requested, so we need to loop until we write all of them.
			int totalBytesWritten = 0;

			// With an empty array no write call is made.
			while (totalBytesWritten != bytes.Length)
			{
				int bytesWritten = 0;

				if (!WriteProcessMemory(procHandle.ToInt32(), address + (UInt32)totalBytesWritten, ref bytes[totalBytesWritten], bytes.Length - totalBytesWritten, ref bytesWritten))
				{
					// The code is captured before the cleanup runs, for the same reason as in
					// ReadBytesIntoArray.
					int error = Marshal.GetLastWin32Error();

					// There was a write error. If the process was closed while trying to write it, we may not have access (and it's now closed), so make sure the handle is closed if applicable.
					FixupOpenState();

					// Now throw the exception.
					throw new Win32Exception(error, "An error occurred while writing to the process's memory.");
				}

				// The running total advances the target address, and the place in the array that
				// is written from, for the next WriteProcessMemory call.
				totalBytesWritten += bytesWritten;
			}
		}

		// Closes the handle if the external process can no longer be found by the assigned name.
		private void FixupOpenState()
		{
			Process foundProcess;

			// The handle is closed only when no process with this name can be found. If the
			// process is still running, or another process now has the same name, the handle is
			// kept and the caller only gets the exception.
			if (IsOpen && !TryFindProcess(ProcessName, out foundProcess))
			{
				// External process was closed, so we need to close the handle.
				CloseHandle(procHandle.ToInt32());
				// Zeroing the handle makes IsOpen false, so Dispose will not close it a second
				// time and Open can be called again.
				procHandle = IntPtr.Zero;
			}
		}

		// Throws an ObjectDisposedException if the object has been disposed.
		private void CheckThrowObjectDisposed()
		{
			if (isDisposed)
			{
				throw new ObjectDisposedException(this.ToString());
			}
		}

		#endregion

		#region Private Static Methods

		// Attempts to find a process by the specified process name. Returns true if successful, false if otherwise.
		private static bool TryFindProcess(string processName, out Process foundProcess)
		{
			// Process.GetProcessesByName matches the process name without the executable
			// extension.
			foundProcess = null;

			// Find the process by the specified name.
			Process[] procs = Process.GetProcessesByName(processName);

			// If the array is empty, we didn't find the process.
			if (procs.Length == 0)
			{
				return false;
			}

			// First process in the array is our process.
			foundProcess = procs[0];
			return true;
		}

		#endregion

		#region IDisposable

		// Track whether Dispose has been called.
		private bool isDisposed = false;

		// Memory handle to the external process.
		private IntPtr procHandle;

		// Disposes of the object.
		private void Dispose(bool isNormalDispose)
		{
			// Repeat calls do nothing once isDisposed is set. The handle is closed the same way
			// whether the call comes from Dispose or from the finalizer.
			if (!isDisposed)
			{
				// Dispose the memory handle if necessary.
				if (IsOpen)
				{
					CloseHandle(procHandle.ToInt32());
				}
			}

			// This is set even on the first call, so later public calls throw through
			// CheckThrowObjectDisposed.
			isDisposed = true;
		}

		// Disposes of the ProcessMemory.
		public void Dispose()
		{
			Dispose(true);
			// After an explicit Dispose, the finalizer is suppressed so it does not run the
			// disposal again.
			GC.SuppressFinalize(this);
		}

		// Destructor in C++-speak.
		~ProcessMemory()
		{
			// This runs only when Dispose was never called, and it closes a handle that is still
			// open.
			Dispose(false);
		}

		#endregion
	}

	#region Enums

	// Defines flags used to mark how a process is opened.
	[FlagsAttribute]
	public enum AccessMode
	{
		// Process memory can be read.
		Read = 0x01,

		// Process memory can be written to.
		Write = 0x02
	}

	#endregion
}
