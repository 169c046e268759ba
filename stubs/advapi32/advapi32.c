/* Stand-in for Windows logon (LogonUser in advapi32.dll), built into libadvapi32.so, which Mono
 * loads for that dll name: it looks the user up by name among this machine's users and returns
 * its uid as the token, which Mono's WindowsIdentity takes as a uid. An unknown user fails with
 * ERROR_LOGON_FAILURE. The password is not checked. */
#include <errno.h>
#include <pwd.h>
#include <stddef.h>
#include <stdint.h>

int LogonUser(const char *user, const char *domain, const char *password, int logonType, int logonProvider, intptr_t *token)
{
    struct passwd *entry = getpwnam(user);
    if (entry == NULL) {
        errno = 1326;
        return 0;
    }
    *token = (intptr_t)entry->pw_uid;
    return 1;
}
