/* Stand-in for the add-in's native XLL (Resources/CALSTRING.xll): keeps the auto-fill flag, answers
   the website's address from the environment setting CALSTRING_DOMAIN, and has no licence: the
   status is always unregistered and every key is refused. The codes are those of ULIC. */
#include <stdlib.h>
#include <string.h>

enum { ULIC_NOT_REGISTERED = 1, ULIC_INVALID_KEY = 2 };

static int autoFill;

void SetAutoFill(int on)
{
    autoFill = on;
}

int GetDomain(char *domain, int domainLength)
{
    const char *address = getenv("CALSTRING_DOMAIN");
    if (address == NULL || domainLength < 1)
    {
        return 0;
    }
    strncpy(domain, address, domainLength - 1);
    domain[domainLength - 1] = '\0';
    return 1;
}

int GetLicenseStatus(void)
{
    return ULIC_NOT_REGISTERED;
}

int RegisterLicenseKey(const char *key)
{
    (void)key;
    return ULIC_INVALID_KEY;
}
