/* Stand-in for Windows' Kernel32.dll: the three calls ServicioWeb makes to load psws.dll, over dlopen. */
#include <dlfcn.h>

void *LoadLibrary(const char *path) { return dlopen(path, RTLD_NOW); }

void *GetProcAddress(void *h, const char *nom) { return dlsym(h, nom); }

int FreeLibrary(void *h) { return dlclose(h) == 0; }
