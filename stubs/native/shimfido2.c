/*
 * Stand-in for the native library "shimfido2" (libshimfido2.so), the
 * security-key library behind Shared.FIDO2.Fido2Wrapper. Written from the
 * C# callers in src/ (ShFido2Wrapper.cs, Fido2Result.cs,
 * ApplicationContext.cs); it is not the original library.
 *
 * No security key is reachable here: register and authenticate return NULL
 * and set the error to Fido2ErrorCode.FidoErrInternal (-9, "Error
 * initializing HID"). The error is an int32 (the Fido2ErrorCode enum).
 */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>

#define FIDO_ERR_INTERNAL (-9)

typedef void (*log_callback)(const char *line);

static log_callback log_cb;
static int log_level = -1;

static void fido_log(int level, const char *fmt, ...)
{
    char line[512];
    log_callback cb = log_cb;
    va_list ap;

    if (!cb || log_level < 0 || level > log_level)
        return;
    va_start(ap, fmt);
    vsnprintf(line, sizeof line, fmt, ap);
    va_end(ap);
    cb(line);
}

void shim_fido2_set_log_callback(log_callback cb, int level)
{
    log_cb = cb;
    log_level = cb ? level : -1;
}

char *shim_fido2_register(const char *request, int32_t *error)
{
    (void)request;
    if (error)
        *error = FIDO_ERR_INTERNAL;
    fido_log(1, "register: no security key available");
    return NULL;
}

char *shim_fido2_authenticate(const char *request, int32_t *error)
{
    (void)request;
    if (error)
        *error = FIDO_ERR_INTERNAL;
    fido_log(1, "authenticate: no security key available");
    return NULL;
}
