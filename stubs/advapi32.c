/* Stand-in for the Service Control Manager's SetServiceStatus (advapi32.dll on Windows).
   Build: gcc -shared -fPIC -o stubs/libadvapi32.so stubs/advapi32.c
   Prints each status report as one line on standard output and accepts it. */
#include <stdio.h>
#include <stdint.h>

typedef struct
{
    uint32_t serviceType, currentState, controlsAccepted, win32ExitCode,
        serviceSpecificExitCode, checkPoint, waitHint;
} SERVICE_STATUS;

static const char *states[] = { "?", "STOPPED", "START_PENDING", "STOP_PENDING", "RUNNING" };

int SetServiceStatus(void *handle, SERVICE_STATUS *status)
{
    printf("SetServiceStatus: %s controls=0x%x win32exit=%u specificexit=%u\n",
        status->currentState < 5 ? states[status->currentState] : "?",
        status->controlsAccepted, status->win32ExitCode, status->serviceSpecificExitCode);
    fflush(stdout);
    return 1;
}
