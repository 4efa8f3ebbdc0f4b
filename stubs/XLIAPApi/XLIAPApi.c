/* Stand-in for XLIAPApi.dll, the touch controller maker's native library, which can't be had.
   It simulates one touch controller, present while XENEON_EDGE_TOUCH holds its firmware version;
   an image starts with the version it carries, ended by a NUL byte, and the version it is flashed
   with is stored there; a chunk takes a while to flash, and the flash fails if the controller
   goes meanwhile. Only the five functions that src/XLIAPApi.cs declares. */
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

typedef void (*ProgressCallback)(int percent);

static int iap_mode;

static const char *version(void)
{
    const char *v = getenv("XENEON_EDGE_TOUCH");
    if (!v || !*v) {
        iap_mode = 0; /* gone, so when it is back it runs its firmware */
        return NULL;
    }
    return v;
}

int ScanRunDevices(void)
{
    return version() && !iap_mode;
}

int ScanIAPDevices(void)
{
    return version() && iap_mode;
}

int GetDeviceFwVersion(int idx, char *buf, int len)
{
    if (idx != 0 || !version() || len <= 0)
        return 1;
    snprintf(buf, len, "%s", version());
    return 0;
}

int EnterIAPMode(int idx)
{
    if (idx != 0 || !version())
        return 0;
    iap_mode = 1;
    return 1;
}

int DeviceFwUpgrade(int idx, const char *file, ProgressCallback cb)
{
    char chunk[64], image_version[64] = "";
    long total, taken = 0;
    size_t n;
    FILE *f;

    if (idx != 0 || !ScanIAPDevices() || !(f = fopen(file, "rb")))
        return 1;
    fseek(f, 0, SEEK_END);
    total = ftell(f);
    rewind(f);
    while ((n = fread(chunk, 1, sizeof chunk, f)) > 0) {
        usleep(100000);
        if (!version())
            break;
        if (taken == 0)
            snprintf(image_version, sizeof image_version, "%.*s", (int)n, chunk);
        taken += n;
        if (cb)
            cb((int)(taken * 100 / total));
    }
    fclose(f);
    if (taken == 0 || taken != total)
        return 2;
    setenv("XENEON_EDGE_TOUCH", image_version, 1);
    iap_mode = 0;
    return 0;
}
