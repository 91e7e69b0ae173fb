/* Stand-in for the .NET Framework's strong-name verifier (mscoree.dll StrongNameSignatureVerificationEx)
   on Linux: hands the check on to Mono's strong-name tool, `sn -q -vf FILE` (`-v` when not forced), run as a
   child process with the path as its argument; true only when it exits 0, that is when the signature verifies.
   The flags and the answer are one-byte BOOLEANs, as in the real function. */
#include <spawn.h>
#include <stdint.h>
#include <fcntl.h>
#include <sys/wait.h>

extern char **environ;

unsigned char StrongNameSignatureVerificationEx(const uint16_t *path, unsigned char force, unsigned char *was_verified)
{
    char name[4096];
    size_t n = 0;
    for (; *path && n < sizeof name - 4; path++) { /* UTF-16 to UTF-8 */
        if (*path < 0x80) name[n++] = (char)*path;
        else if (*path < 0x800) { name[n++] = 0xC0 | (*path >> 6); name[n++] = 0x80 | (*path & 0x3F); }
        else { name[n++] = 0xE0 | (*path >> 12); name[n++] = 0x80 | ((*path >> 6) & 0x3F); name[n++] = 0x80 | (*path & 0x3F); }
    }
    name[n] = 0;
    char *argv[] = { "sn", "-q", force ? "-vf" : "-v", name, 0 };
    posix_spawn_file_actions_t quiet; /* sn reports on stdout; the caller only wants the answer */
    posix_spawn_file_actions_init(&quiet);
    posix_spawn_file_actions_addopen(&quiet, 1, "/dev/null", O_WRONLY, 0);
    pid_t pid;
    int status = -1;
    if (posix_spawnp(&pid, "sn", &quiet, 0, argv, environ) != 0 || waitpid(pid, &status, 0) != pid)
        status = -1;
    posix_spawn_file_actions_destroy(&quiet);
    *was_verified = status == 0;
    return status == 0;
}
