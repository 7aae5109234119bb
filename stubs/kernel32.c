/* Stand-in for the Windows drive device on Linux: CreateFile and DeviceIoControl as DriveReader
   calls them, loaded into Mono with LD_PRELOAD. \\.\PhysicalDriveN is the file PhysicalDriveN in
   the folder that STUB_MACHINE names, which holds the drive's 512-byte NVMe health log. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define IOCTL_STORAGE_QUERY_PROPERTY 0x002D1400

/* Mono closes a handle by reading the word that it points at, and lets one go that reads zero. */
struct drive { char zero[64]; char path[4096]; };

void *CreateFile(const uint16_t *name, uint32_t access, uint32_t share, void *sa,
                 uint32_t disp, uint32_t flags, void *tmpl)
{
    const uint16_t *p = name;
    const char *dir = getenv("STUB_MACHINE");
    char base[256];
    size_t n = 0;
    FILE *f;
    struct drive *d;

    for (; *name; name++) if (*name == '\\') p = name + 1;
    for (; p[n] && n < sizeof base - 1; n++) base[n] = (char)p[n];
    base[n] = 0;

    d = calloc(1, sizeof *d);
    snprintf(d->path, sizeof d->path, "%s/%s", dir ? dir : ".", base);
    if (!(f = fopen(d->path, "rb"))) { free(d); return (void *)-1; }
    fclose(f);
    return d;
}

/* Copies the log into the reply at 8 + the data offset at byte 24, for the length at byte 28. */
int DeviceIoControl(struct drive *d, uint32_t code, uint8_t *in, int inSize,
                    uint8_t *out, int outSize, int *ret, void *ov)
{
    int32_t at, len;
    size_t got;
    FILE *f;

    if (code != IOCTL_STORAGE_QUERY_PROPERTY || inSize < 32) return 0;
    memcpy(&at, in + 24, 4);
    memcpy(&len, in + 28, 4);
    if (at < 0 || len < 0 || 8 + at + len > outSize || !(f = fopen(d->path, "rb"))) return 0;
    got = fread(out + 8 + at, 1, len, f);
    fclose(f);
    if (got < (size_t)len) return 0;
    *ret = 8 + at + len;
    return 1;
}
