/*
 * Stand-in for kernel32's named pipes, for running invoker.exe under Mono on Linux.
 * Not Windows' kernel32: only the four calls of MessageQueueing.NativeMethods.
 * CreateFile connects \\.\pipe\NAME to the Unix socket where .NET's NamedPipeServerStream
 * named NAME listens ($TMPDIR, else /tmp, then CoreFxPipe_NAME); the descriptor is the handle.
 * Loaded with LD_PRELOAD, since Mono maps kernel32.dll to its own process.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

intptr_t CreateFile(const char *name, uint32_t access, uint32_t share, void *security, uint32_t creation, uint32_t flags, void *template_file)
{
	const char *prefix = "\\\\.\\pipe\\";
	const char *dir = getenv("TMPDIR");
	struct sockaddr_un addr;
	int fd;

	if (strncmp(name, prefix, strlen(prefix)) != 0)
	{
		errno = ENOENT;
		return -1;
	}
	memset(&addr, 0, sizeof(addr));
	addr.sun_family = AF_UNIX;
	if (dir == NULL || *dir == '\0')
	{
		dir = "/tmp";
	}
	if (snprintf(addr.sun_path, sizeof(addr.sun_path), "%s%sCoreFxPipe_%s", dir, dir[strlen(dir) - 1] == '/' ? "" : "/", name + strlen(prefix)) >= (int)sizeof(addr.sun_path))
	{
		errno = ENAMETOOLONG;
		return -1;
	}
	fd = socket(AF_UNIX, SOCK_STREAM, 0);
	if (fd == -1)
	{
		return -1;
	}
	if (connect(fd, (struct sockaddr *)&addr, sizeof(addr)) == -1)
	{
		int err = errno;
		close(fd);
		errno = err;
		return -1;
	}
	return fd;
}

/* Reads until the count asked is filled; the end of the stream is a broken pipe. */
int ReadFile(intptr_t handle, unsigned char *buffer, uint32_t count, uint32_t *read_count, void *overlapped)
{
	uint32_t done = 0;

	while (done < count)
	{
		ssize_t n = read((int)handle, buffer + done, count - done);
		if (n == 0)
		{
			errno = EPIPE;
		}
		if (n <= 0)
		{
			if (n == -1 && errno == EINTR)
			{
				continue;
			}
			*read_count = done;
			return 0;
		}
		done += (uint32_t)n;
	}
	*read_count = done;
	return 1;
}

int WriteFile(intptr_t handle, const unsigned char *buffer, uint32_t count, uint32_t *written_count, void *overlapped)
{
	uint32_t done = 0;

	while (done < count)
	{
		ssize_t n = send((int)handle, buffer + done, count - done, MSG_NOSIGNAL);
		if (n == -1)
		{
			if (errno == EINTR)
			{
				continue;
			}
			*written_count = done;
			return 0;
		}
		done += (uint32_t)n;
	}
	*written_count = done;
	return 1;
}

int CloseHandle(intptr_t handle)
{
	return close((int)handle) == 0;
}
