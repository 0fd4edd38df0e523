/*
 * Stand-in for the Windows WLAN API (wlanapi.dll), which this machine lacks. Built as
 * libwlanapi.so beside Program.exe, it reads the adapters from the file named by the
 * WLAN_ADAPTERS variable, one a line: state (1 = connected), link quality 0-100 or "-",
 * signal in dBm or "-", then the description.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define SERVICE_NOT_ACTIVE 1062
#define INVALID_PARAMETER 87
#define NOT_SUPPORTED 50

typedef struct { uint8_t id[16]; uint16_t description[256]; int32_t state; } adapter;
typedef struct { int count; adapter items[64]; int quality[64], dbm[64]; int has_quality[64], has_dbm[64]; } wlan;

/* Decodes UTF-8 of up to three bytes a character into UTF-16, cut at 255 characters. */
static void widen(const char *text, uint16_t *out) {
  const unsigned char *s = (const unsigned char *)text;
  int n = 0;
  while (*s && n < 255) {
    if (*s < 0x80) out[n++] = *s++;
    else if ((*s & 0xE0) == 0xC0 && s[1]) { out[n++] = (uint16_t)(((s[0] & 0x1F) << 6) | (s[1] & 0x3F)); s += 2; }
    else if ((*s & 0xF0) == 0xE0 && s[1] && s[2]) { out[n++] = (uint16_t)(((s[0] & 0x0F) << 12) | ((s[1] & 0x3F) << 6) | (s[2] & 0x3F)); s += 3; }
    else s++;
  }
}

uint32_t WlanOpenHandle(uint32_t version, void *reserved, uint32_t *negotiated, void **handle) {
  const char *path = getenv("WLAN_ADAPTERS");
  FILE *file = path ? fopen(path, "r") : NULL;
  if (!file) return SERVICE_NOT_ACTIVE;
  wlan *w = calloc(1, sizeof(wlan));
  char line[1024], quality[16], dbm[16];
  int state, used;
  while (w->count < 64 && fgets(line, sizeof line, file)) {
    if (sscanf(line, "%d %15s %15s %n", &state, quality, dbm, &used) < 3) continue;
    int i = w->count++;
    line[strcspn(line, "\r\n")] = 0;
    w->items[i].id[0] = (uint8_t)(i + 1);
    w->items[i].state = state;
    widen(line + used, w->items[i].description);
    w->has_quality[i] = strcmp(quality, "-") != 0; w->quality[i] = atoi(quality);
    w->has_dbm[i] = strcmp(dbm, "-") != 0; w->dbm[i] = atoi(dbm);
  }
  fclose(file);
  *negotiated = version;
  *handle = w;
  return 0;
}

uint32_t WlanCloseHandle(void *handle, void *reserved) { free(handle); return 0; }

/* The list is the count and an index, then the entries from offset 8. */
uint32_t WlanEnumInterfaces(void *handle, void *reserved, void **list) {
  wlan *w = handle;
  char *out = calloc(1, 8 + w->count * sizeof(adapter));
  memcpy(out, &w->count, 4);
  memcpy(out + 8, w->items, w->count * sizeof(adapter));
  *list = out;
  return 0;
}

/* Opcode 19 gives a buffer with the quality at offset 4, and 0x10000102 the signal in dBm. */
uint32_t WlanQueryInterface(void *handle, const uint8_t *id, uint32_t opcode, void *reserved, uint32_t *size, void **data, void *type) {
  wlan *w = handle;
  int i = 0;
  while (i < w->count && memcmp(w->items[i].id, id, 16) != 0) i++;
  if (i == w->count) return INVALID_PARAMETER;
  int32_t *out;
  if (opcode == 19 && w->has_quality[i]) { out = calloc(1, 8); out[1] = w->quality[i]; *size = 8; }
  else if (opcode == 0x10000102 && w->has_dbm[i]) { out = calloc(1, 4); out[0] = w->dbm[i]; *size = 4; }
  else return NOT_SUPPORTED;
  *data = out;
  return 0;
}

void WlanFreeMemory(void *data) { free(data); }
