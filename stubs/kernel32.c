/*
 * Stand-in for Windows' kernel32.dll on Linux: the four functions that ProcessMemory imports, with
 * the C types of its DllImports. A process handle is a descriptor of /proc/<pid>/mem, opened with
 * the rights that were asked for, and reads and writes copy at the address through it. On failure
 * each sets errno to the Windows error code, which .NET hands back through GetLastWin32Error.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

#define PROCESS_VM_OPERATION 0x0008
#define PROCESS_VM_READ 0x0010
#define PROCESS_VM_WRITE 0x0020

#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_PARAMETER 87
#define ERROR_PARTIAL_COPY 299

// Turns the errno of a failed Linux call into the code that kernel32 sets for that failure.
static int WindowsError(int error)
{
	switch (error)
	{
		case ENOENT:
		case ESRCH:
			return ERROR_INVALID_PARAMETER;
		case EACCES:
		case EPERM:
		case EBADF:
			return ERROR_ACCESS_DENIED;
		default:
			return ERROR_PARTIAL_COPY;
	}
}

// Reports the count of a pread or pwrite, and succeeds only when all size bytes were copied; a
// process that is gone copies nothing.
static int CopyResult(ssize_t copied, int size, int *count)
{
	int error = errno;

	*count = copied > 0 ? (int)copied : 0;
	if (copied == size)
	{
		return 1;
	}
	errno = copied < 0 ? WindowsError(error) : ERROR_PARTIAL_COPY;
	return 0;
}

// Opens the memory of a process, readable for PROCESS_VM_READ and writable for PROCESS_VM_OPERATION
// with PROCESS_VM_WRITE; with neither, the handle has no rights. Returns 0 on failure.
intptr_t OpenProcess(int dwDesiredAccess, int bInheritHandle, int dwProcessId)
{
	int canRead = (dwDesiredAccess & PROCESS_VM_READ) != 0;
	int canWrite = (dwDesiredAccess & (PROCESS_VM_OPERATION | PROCESS_VM_WRITE)) == (PROCESS_VM_OPERATION | PROCESS_VM_WRITE);
	int flags = canRead ? (canWrite ? O_RDWR : O_RDONLY) : (canWrite ? O_WRONLY : O_PATH);
	char path[32];

	snprintf(path, sizeof(path), "/proc/%d/mem", dwProcessId);
	int handle = open(path, flags | (bInheritHandle ? 0 : O_CLOEXEC));
	if (handle < 0)
	{
		errno = WindowsError(errno);
		return 0;
	}
	return handle;
}

// Copies dwSize bytes at lpBaseAddress of the process into lpBuffer.
int ReadProcessMemory(int hProcess, uint32_t lpBaseAddress, void *lpBuffer, int dwSize, int *lpNumberOfBytesRead)
{
	return CopyResult(pread(hProcess, lpBuffer, dwSize, lpBaseAddress), dwSize, lpNumberOfBytesRead);
}

// Copies dwSize bytes of lpBuffer to lpBaseAddress of the process.
int WriteProcessMemory(int hProcess, uint32_t lpBaseAddress, const void *lpBuffer, int dwSize, int *lpNumberOfBytesWritten)
{
	return CopyResult(pwrite(hProcess, lpBuffer, dwSize, lpBaseAddress), dwSize, lpNumberOfBytesWritten);
}

// Closes a handle from OpenProcess.
int CloseHandle(int handle)
{
	return close(handle) == 0;
}
