/* Stand-in for kernel32's GetLongPathName, which Mono does not have.
   Linux has no 8.3 short names, so the long name is the path itself: it is copied
   unchanged when it fits the buffer, and the return value is its length as on Windows
   (the size needed, buffer untouched, when it does not fit). Bigmail.dll.config maps
   the call here. */
#include <string.h>

int GetLongPathName(const char *path, char *longPath, int longPathLength)
{
	int len;

	if (path == NULL)
		return 0;
	len = (int) strlen(path);
	if (len >= longPathLength)
		return len + 1;
	memcpy(longPath, path, len + 1);
	return len;
}
