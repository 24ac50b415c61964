/* Stand-in for Windows' user32.dll: the functions that src/Bridge.cs imports, answered for the one
   window of the stand-in desktop file named by BRIDGE_DESKTOP (key=value lines, read at every call;
   a later line wins). Built as libuser32.so beside Bridge.exe, which Mono loads for user32.dll. */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef struct { uint32_t cbSize, dwTime; } LASTINPUTINFO;
static char found[8192];
static uint16_t units[8192];

static const char *value(const char *key) {
  char line[8192]; const char *path = getenv("BRIDGE_DESKTOP"), *hit = NULL; size_t n = strlen(key); FILE *f = path ? fopen(path, "r") : NULL; if (!f) return NULL;
  while (fgets(line, sizeof line, f)) if (!strncmp(line, key, n) && line[n] == '=') { line[strcspn(line, "\r\n")] = 0; strcpy(found, line + n + 1); hit = found; }
  fclose(f); return hit;
}
static long num(const char *key, int base) { const char *v = value(key); return v ? strtol(v, NULL, base) : 0; }
static int ours(void *h) { long w = num("hwnd", 10); return w != 0 && (intptr_t)h == w; }
/* The field's text as UTF-16 units, with surrogate pairs past U+FFFF. */
static int text16(void) {
  const unsigned char *s = (const unsigned char *)value("text"); int n = 0;
  while (s && *s && n < 8190) { uint32_t c = *s++; int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0; if (more) c &= 0x3F >> more; while (more-- > 0 && *s) c = c << 6 | (*s++ & 0x3F); if (c > 0xFFFF) { c -= 0x10000; units[n++] = 0xD800 | c >> 10; c = 0xDC00 | (c & 0x3FF); } units[n++] = c; }
  return n;
}

void *GetForegroundWindow(void) { return (void *)(intptr_t)num("hwnd", 10); }
int SetForegroundWindow(void *h) { return ours(h); }
uint32_t GetWindowThreadProcessId(void *h, uint32_t *pid) { *pid = ours(h) ? num("pid", 10) : 0; return *pid; }
int GetClassName(void *h, uint16_t *name, int size) { const char *v = ours(h) ? value("class") : NULL; int n = 0; while (v && v[n] && n < size - 1) { name[n] = (unsigned char)v[n]; n++; } if (size > 0) name[n] = 0; return n; }
int GetWindowLong(void *h, int index) { return ours(h) && index == -16 ? num("style", 0) : 0; }
int ClientToScreen(void *h, int32_t *point) { if (!ours(h)) return 0; point[0] += num("left", 10); point[1] += num("top", 10); return 1; }
int GetLastInputInfo(LASTINPUTINFO *info) { struct timespec t; clock_gettime(CLOCK_MONOTONIC_COARSE, &t); info->dwTime = (uint32_t)(t.tv_sec * 1000 + t.tv_nsec / 1000000) - (uint32_t)num("idle", 10); return 1; }
/* WM_GETTEXTLENGTH, WM_GETTEXT, EM_GETSEL and EM_POSFROMCHAR on a one-line layout of 8 px a character. */
intptr_t SendMessageTimeout(void *h, uint32_t msg, intptr_t w, intptr_t l, uint32_t flags, uint32_t timeout, intptr_t *result) {
  long start = 0, end = 0; int n; const char *v; if (!ours(h)) return 0; *result = 0;
  switch (msg) {
    case 0x0E: *result = text16(); break;
    case 0x0D: n = text16(); if (w > 0) { if (n > w - 1) n = w - 1; memcpy((void *)l, units, n * 2); ((uint16_t *)l)[n] = 0; *result = n; } break;
    case 0xB0: if ((v = value("selection"))) sscanf(v, "%ld,%ld", &start, &end); if (w) *(uint32_t *)w = start; if (l) *(uint32_t *)l = end; *result = (start & 0xFFFF) | (end & 0xFFFF) << 16; break;
    case 0xD6: *result = (8 * w) & 0xFFFF; break;
  }
  return 1;
}
