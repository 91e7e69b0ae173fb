/* Stand-in for the .NET Framework's strong-name verifier (mscoree.dll StrongNameSignatureVerificationEx)
   on Linux: true when the file is a .NET assembly whose CLI header says it carries a strong-name signature. */
#include <stdio.h>
#include <stdint.h>
#include <string.h>

static int read_at(FILE *f, long pos, void *buf, size_t n)
{
    return fseek(f, pos, SEEK_SET) == 0 && fread(buf, 1, n, f) == n;
}

static int is_strong_name_signed(FILE *f)
{
    uint32_t pe, rva, size, sig[2], flags, va, vsize, raw;
    uint16_t nsect, optsize, magic;
    int i;
    if (!read_at(f, 0x3c, &pe, 4) || !read_at(f, pe + 6, &nsect, 2) || !read_at(f, pe + 20, &optsize, 2)
        || !read_at(f, pe + 24, &magic, 2))
        return 0;
    long dirs = pe + 24 + (magic == 0x20b ? 112 : 96);
    if (!read_at(f, dirs + 14 * 8, &rva, 4) || !read_at(f, dirs + 14 * 8 + 4, &size, 4) || rva == 0)
        return 0; /* no CLI header: not a .NET assembly */
    for (i = 0; i < nsect; i++) {
        long sect = pe + 24 + optsize + i * 40;
        if (!read_at(f, sect + 8, &vsize, 4) || !read_at(f, sect + 12, &va, 4) || !read_at(f, sect + 20, &raw, 4))
            return 0;
        if (rva >= va && rva < va + vsize) {
            long cli = raw + (rva - va);
            return read_at(f, cli + 16, &flags, 4) && read_at(f, cli + 32, sig, 8)
                && (flags & 8) /* COMIMAGE_FLAGS_STRONGNAMESIGNED */ && sig[0] != 0 && sig[1] != 0;
        }
    }
    return 0;
}

int StrongNameSignatureVerificationEx(const uint16_t *path, int force, int *was_verified)
{
    char name[4096];
    size_t n = 0;
    for (; *path && n < sizeof name - 4; path++) { /* UTF-16 to UTF-8 */
        if (*path < 0x80) name[n++] = (char)*path;
        else if (*path < 0x800) { name[n++] = 0xC0 | (*path >> 6); name[n++] = 0x80 | (*path & 0x3F); }
        else { name[n++] = 0xE0 | (*path >> 12); name[n++] = 0x80 | ((*path >> 6) & 0x3F); name[n++] = 0x80 | (*path & 0x3F); }
    }
    name[n] = 0;
    FILE *f = fopen(name, "rb");
    int ok = f && is_strong_name_signed(f);
    if (f) fclose(f);
    *was_verified = ok;
    return ok;
}
