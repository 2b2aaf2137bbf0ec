/*
 * Stand-in for the Beko fiscal POS device and its native library IntegrationHubCpp.dll,
 * which can't be had here. It is not the vendor's code: it holds only the nine functions
 * that Native in Program.cs calls, with a device that exists in memory only.
 *
 * Settings, read at createCommunication:
 *   BEKO_STUB_DEVICE_ID      id of the attached device (BEKO-STUB-1 when unset; empty: none attached)
 *   BEKO_STUB_RECEIPT_LIMIT  receipt limit in kurus that getFiscalInfo reports (none when unset)
 *   BEKO_STUB_RESULT_DELAY_MS  how long a basket's fiscal result takes to come, from another thread (at once when unset)
 *
 * Strings are BSTRs as Mono lays them out off Windows: UTF-16 text preceded by its length in bytes.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef void (*SerialInCallback)(int type, uint16_t *value);
typedef void (*DeviceStateCallback)(int connected, uint16_t *id);

typedef struct
{
    SerialInCallback serial;
    DeviceStateCallback state;
    char *deviceId;
    long receiptLimit;
    long resultDelay;
    int connected;
    int zNo;
    int receiptNo;
} Communication;

/* A malloc'd BSTR holding the ASCII text s. */
static uint16_t *bstr(const char *s)
{
    size_t n = strlen(s);
    char *block = malloc(4 + 2 * n + 2);
    uint16_t *text = (uint16_t *)(block + 4);
    *(uint32_t *)block = (uint32_t)(2 * n);
    for (size_t i = 0; i <= n; i++) text[i] = (unsigned char)s[i];
    return text;
}

static void freeBstr(uint16_t *text)
{
    free((char *)text - 4);
}

/* The BSTR's text as a malloc'd C string; what is not ASCII becomes '?'. */
static char *narrow(const uint16_t *text)
{
    size_t n = text ? ((const uint32_t *)text)[-1] / 2 : 0;
    char *s = malloc(n + 1);
    for (size_t i = 0; i < n; i++) s[i] = text[i] < 128 ? (char)text[i] : '?';
    s[n] = 0;
    return s;
}

/* Where the value of "key": begins, searched from p up to end; NULL when it isn't there. */
static const char *field(const char *p, const char *end, const char *key)
{
    char pattern[32];
    snprintf(pattern, sizeof pattern, "\"%s\":", key);
    p = strstr(p, pattern);
    return p && p < end ? p + strlen(pattern) : NULL;
}

/* The ']' that closes the array opened at p, past any in strings. */
static const char *closing(const char *p)
{
    int inString = 0;
    for (; *p; p++)
    {
        if (inString && *p == '\\') p++;
        else if (*p == '"') inString = !inString;
        else if (!inString && *p == ']') return p;
    }
    return NULL;
}

/* Sum over the objects of the array "array": of key, each multiplied by factor when one is named. */
static long long sum(const char *json, const char *array, const char *key, const char *factor)
{
    long long total = 0;
    const char *p = field(json, json + strlen(json), array);
    const char *end = p ? closing(p) : NULL;
    if (!end) return 0;
    while ((p = field(p, end, key)) != NULL)
    {
        long long value = strtoll(p, NULL, 10);
        const char *f = factor ? field(p, end, factor) : NULL;
        total += f ? value * strtoll(f, NULL, 10) : value;
    }
    return total;
}

void *createCommunication(const uint16_t *companyName)
{
    Communication *c = calloc(1, sizeof *c);
    const char *id = getenv("BEKO_STUB_DEVICE_ID");
    const char *limit = getenv("BEKO_STUB_RECEIPT_LIMIT");
    const char *delay = getenv("BEKO_STUB_RESULT_DELAY_MS");
    (void)companyName;
    c->deviceId = strdup(id ? id : "BEKO-STUB-1");
    c->receiptLimit = limit ? atol(limit) : 0;
    c->resultDelay = delay ? atol(delay) : 0;
    c->zNo = 1;
    return c;
}

void deleteCommunication(Communication *c)
{
    if (!c) return;
    free(c->deviceId);
    free(c);
}

void setSerialInCallback(Communication *c, SerialInCallback cb) { c->serial = cb; }

void setDeviceStateCallback(Communication *c, DeviceStateCallback cb) { c->state = cb; }

void reconnect(Communication *c)
{
    c->connected = c->deviceId[0] != 0;
    if (c->state)
    {
        uint16_t *id = bstr(c->deviceId);
        c->state(c->connected, id);
        freeBstr(id);
    }
}

int getActiveDeviceIndex(Communication *c) { return c->connected ? 1 : -1; }

uint16_t *getFiscalInfo(Communication *c)
{
    char info[128];
    snprintf(info, sizeof info, "{\"receiptLimit\":%ld,\"zNo\":%d,\"receiptNo\":%d}", c->receiptLimit, c->zNo, c->receiptNo);
    return bstr(info);
}

/* A basket's fiscal result, on its way to the serial callback. */
typedef struct
{
    SerialInCallback serial;
    long delay;
    uint16_t *value;
} PendingResult;

static void *sendResult(void *arg)
{
    PendingResult *pending = arg;
    usleep(pending->delay * 1000);
    pending->serial(3, pending->value);
    freeBstr(pending->value);
    free(pending);
    return NULL;
}

/* Prints the receipt when the payments cover the items less the discount, and reports the result as serial type 3. */
int sendBasket(Communication *c, const uint16_t *json)
{
    char result[320];
    char *text;
    long long due, paid;
    const char *adjust, *basketId;
    int basketIdLength;
    if (!c->connected) return 0;

    text = narrow(json);
    due = (sum(text, "items", "price", "quantity") + 500) / 1000;
    adjust = field(text, text + strlen(text), "adjust");
    if (adjust) adjust = field(adjust, strchr(adjust, '}'), "value");
    if (adjust) due -= strtoll(adjust, NULL, 10);
    paid = sum(text, "paymentItems", "amount", NULL);
    basketId = field(text, text + strlen(text), "basketID");
    basketIdLength = basketId ? (int)strcspn(++basketId, "\"\\") : 0;
    if (basketIdLength > 64) basketIdLength = 64;
    snprintf(result, sizeof result, "{\"basketID\":\"%.*s\",", basketIdLength, basketId ? basketId : "");
    free(text);

    if (paid >= due)
        snprintf(result + strlen(result), sizeof result - strlen(result), "\"status\":0,\"receiptNo\":%d,\"zNo\":%d,\"message\":\"Fi\\u015f kesildi.\"}", ++c->receiptNo, c->zNo);
    else
        snprintf(result + strlen(result), sizeof result - strlen(result), "\"status\":1,\"receiptNo\":0,\"zNo\":%d,\"message\":\"\\u00d6deme eksik: %lld kuru\\u015f.\"}", c->zNo, due - paid);
    if (c->serial)
    {
        pthread_t thread;
        PendingResult *pending = malloc(sizeof *pending);
        pending->serial = c->serial;
        pending->delay = c->resultDelay;
        pending->value = bstr(result);
        if (pending->delay > 0 && pthread_create(&thread, NULL, sendResult, pending) == 0) pthread_detach(thread);
        else sendResult(pending);
    }
    return 1;
}

int sendPayment(Communication *c, const uint16_t *json)
{
    (void)json;
    return c->connected ? 1 : 0;
}
