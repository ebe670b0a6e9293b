/* Stand-in for Windows' wintrust.dll, built as libwintrust.so for Runtime.cs's [DllImport("wintrust.dll")].
   WinVerifyTrust hands the Authenticode check of the file (signature and chain) on to osslsigncode, trusting the
   roots in the file that LOGHARVEST_TRUST_ROOTS names (default: the system's CA bundle). */
#include <fcntl.h>
#include <iconv.h>
#include <spawn.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/wait.h>

typedef struct { uint32_t cbStruct; const uint16_t *pcwszFilePath; void *hFile, *pgKnownSubject; } WINTRUST_FILE_INFO;

typedef struct
{
    uint32_t cbStruct;
    void *pPolicyCallbackData, *pSIPClientData;
    uint32_t dwUIChoice, fdwRevocationChecks, dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;
    uint32_t dwStateAction;
    void *hWVTStateData, *pwszURLReference;
    uint32_t dwProvFlags, dwUIContext;
    void *pSignatureSettings;
} WINTRUST_DATA;

#define TRUST_E_SUBJECT_NOT_TRUSTED ((int32_t)0x800B0004)

extern char **environ;

int32_t WinVerifyTrust(void *hwnd, const void *action, WINTRUST_DATA *data)
{
    if (data->dwStateAction != 1) return 0; /* only WTD_STATEACTION_VERIFY checks; CLOSE has nothing to free */
    const uint16_t *wide = data->pFile->pcwszFilePath;
    size_t inLeft = 0, outLeft = 4095;
    while (wide[inLeft]) inLeft++;
    inLeft *= 2;
    char path[4096], *in = (char *)wide, *out = path;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    size_t converted = iconv(cd, &in, &inLeft, &out, &outLeft);
    iconv_close(cd);
    if (converted == (size_t)-1) return TRUST_E_SUBJECT_NOT_TRUSTED;
    *out = 0;

    const char *roots = getenv("LOGHARVEST_TRUST_ROOTS");
    char *argv[] = { "osslsigncode", "verify", "-CAfile", (char *)(roots ? roots : "/etc/ssl/certs/ca-certificates.crt"), "-in", path, NULL };
    posix_spawn_file_actions_t quiet;
    posix_spawn_file_actions_init(&quiet);
    posix_spawn_file_actions_addopen(&quiet, 1, "/dev/null", O_WRONLY, 0);
    posix_spawn_file_actions_adddup2(&quiet, 1, 2);
    pid_t pid;
    int status = -1;
    if (posix_spawnp(&pid, "osslsigncode", &quiet, NULL, argv, environ) == 0) waitpid(pid, &status, 0);
    posix_spawn_file_actions_destroy(&quiet);
    return WIFEXITED(status) && WEXITSTATUS(status) == 0 ? 0 : TRUST_E_SUBJECT_NOT_TRUSTED;
}
