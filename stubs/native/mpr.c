/*
 * Stand-in for Windows' mpr.dll (Mono maps DllImport("mpr.dll") to libmpr.so): connecting a
 * network share \\server\share answers as Windows would for a share that exists (0) or not
 * (ERROR_BAD_NETPATH, 53). The share is the folder that the path names on this machine once its
 * backslashes are slashes (//server/share, which is /server/share), as Mono's MONO_IOMAP reads it.
 * Build: gcc -shared -fPIC -o libmpr.so mpr.c
 */
#include <string.h>
#include <sys/stat.h>

typedef struct {
	int dwScope, dwType, dwDisplayType, dwUsage;
	const char *lpLocalName, *lpRemoteName, *lpComment, *lpProvider;
} NETRESOURCE;

#define ERROR_BAD_NETPATH 53

int WNetUseConnection(void *owner, NETRESOURCE *resource, const char *password, const char *user,
	int flags, const char *accessName, const char *bufferSize, const char *result)
{
	char path[4096];
	struct stat info;
	if (!resource || !resource->lpRemoteName || strlen(resource->lpRemoteName) >= sizeof path)
		return ERROR_BAD_NETPATH;
	strcpy(path, resource->lpRemoteName);
	for (char *c = path; *c; c++)
		if (*c == '\\') *c = '/';
	return stat(path, &info) == 0 && S_ISDIR(info.st_mode) ? 0 : ERROR_BAD_NETPATH;
}

int WNetCancelConnection2(const char *name, int flags, int force)
{
	return 0;
}
