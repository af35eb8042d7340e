/* Stands in for Windows user32.dll when the program runs under Mono on Linux.
   Only the entry points the program calls: the stop hotkey, window lookup and activation, the input
   desktop check, and input (SetCursorPos, SendInput). Each does the plainest thing and says on stderr
   what it did; input is handed on to xdotool so it really happens on the X display (Xvfb). */
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <sys/wait.h>

extern char **environ;
typedef struct { int x, y; } POINT;
typedef struct { int dx, dy; uint32_t data, flags, time; uintptr_t extra; } MOUSEINPUT;
typedef struct { uint16_t vk, scan; uint32_t flags, time; uintptr_t extra; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;
#define XDO(...) xdo((char *[]){ "xdotool", __VA_ARGS__, NULL })
static int cx, cy;

static void xdo(char *argv[]) {
  pid_t pid; int status;
  if (posix_spawnp(&pid, "xdotool", NULL, NULL, argv, environ) != 0) { fprintf(stderr, "user32: xdotool could not be started\n"); return; }
  waitpid(pid, &status, 0);
}

int RegisterHotKey(void *window, int id, unsigned modifiers, unsigned key) {
  fprintf(stderr, "user32: RegisterHotKey id %d modifiers 0x%x key 0x%x accepted (never fires here)\n", id, modifiers, key); return 1;
}
int UnregisterHotKey(void *window, int id) { fprintf(stderr, "user32: UnregisterHotKey id %d\n", id); return 1; }
static POINT seen; /* the last point asked about: its window is the fake handle 0x10001 */
void *WindowFromPoint(POINT p) { fprintf(stderr, "user32: WindowFromPoint %d,%d -> fake window 0x10001\n", p.x, p.y); seen = p; return (void *)0x10001; }
void *GetAncestor(void *window, unsigned flags) { fprintf(stderr, "user32: GetAncestor %p flags %u -> itself\n", window, flags); return window; }
/* Activates the window found by WindowFromPoint: the pointer goes back over it (Xvfb's focus follows the pointer). */
int SetForegroundWindow(void *window) {
  char xs[16], ys[16]; snprintf(xs, sizeof xs, "%d", seen.x); snprintf(ys, sizeof ys, "%d", seen.y);
  fprintf(stderr, "user32: SetForegroundWindow %p -> pointer back to %d,%d, TRUE\n", window, seen.x, seen.y);
  if (window == (void *)0x10001) XDO("mousemove", xs, ys);
  return 1;
}
int ShowWindow(void *window, int command) { fprintf(stderr, "user32: ShowWindow %p command %d\n", window, command); return 1; }
void *OpenInputDesktop(unsigned flags, int inherit, unsigned access) { fprintf(stderr, "user32: OpenInputDesktop -> fake desktop 0x20001 (never locked)\n"); return (void *)0x20001; }
int SwitchDesktop(void *desktop) { fprintf(stderr, "user32: SwitchDesktop %p -> TRUE\n", desktop); return 1; }
int CloseDesktop(void *desktop) { fprintf(stderr, "user32: CloseDesktop %p\n", desktop); return 1; }

int SetCursorPos(int x, int y) {
  char xs[16], ys[16]; snprintf(xs, sizeof xs, "%d", x); snprintf(ys, sizeof ys, "%d", y);
  fprintf(stderr, "user32: SetCursorPos %d,%d\n", x, y); cx = x; cy = y;
  XDO("mousemove", xs, ys); return 1;
}

static const char *keysym(unsigned vk, char *buf) {
  switch (vk) {
    case 0x0D: return "Return"; case 0x09: return "Tab"; case 0x1B: return "Escape"; case 0x08: return "BackSpace";
    case 0x2E: return "Delete"; case 0x26: return "Up"; case 0x28: return "Down"; case 0x25: return "Left"; case 0x27: return "Right";
    case 0x24: return "Home"; case 0x23: return "End"; case 0x21: return "Prior"; case 0x22: return "Next";
    case 0x10: return "Shift_L"; case 0x11: return "Control_L"; case 0x12: return "Alt_L"; case 0x5B: return "Super_L";
  }
  if (vk >= 0x70 && vk <= 0x7B) snprintf(buf, 8, "F%u", vk - 0x6F);
  else snprintf(buf, 8, "%c", vk >= 'A' && vk <= 'Z' ? vk + 32 : vk);
  return buf;
}

/* KEYEVENTF_UNICODE key-downs are gathered as UTF-8 and typed in one xdotool call. */
static char text[16400]; static size_t length; static unsigned high;
static void flush(void) {
  if (!length) return;
  text[length] = 0; fprintf(stderr, "user32: SendInput type \"%s\"\n", text);
  XDO("type", "--", text); length = 0;
}
static void put(unsigned c) {
  if (c >= 0xD800 && c < 0xDC00) { high = c; return; }
  if (c >= 0xDC00 && c < 0xE000) c = high ? 0x10000 + ((high - 0xD800) << 10) + (c - 0xDC00) : 0xFFFD;
  high = 0;
  if (c < 0x80) text[length++] = c;
  else if (c < 0x800) { text[length++] = 0xC0 | c >> 6; text[length++] = 0x80 | (c & 0x3F); }
  else if (c < 0x10000) { text[length++] = 0xE0 | c >> 12; text[length++] = 0x80 | (c >> 6 & 0x3F); text[length++] = 0x80 | (c & 0x3F); }
  else { text[length++] = 0xF0 | c >> 18; text[length++] = 0x80 | (c >> 12 & 0x3F); text[length++] = 0x80 | (c >> 6 & 0x3F); text[length++] = 0x80 | (c & 0x3F); }
  if (length > sizeof text - 16) flush();
}

unsigned SendInput(unsigned count, const void *inputs, int size) {
  char buf[8], notches[16];
  for (unsigned i = 0; i < count; i++) {
    const INPUT *in = (const INPUT *)((const char *)inputs + (size_t)i * size);
    if (in->type == 1 && (in->u.ki.flags & 4)) { if (!(in->u.ki.flags & 2)) put(in->u.ki.scan); continue; }
    flush();
    if (in->type == 1) {
      const char *name = keysym(in->u.ki.vk, buf), *what = in->u.ki.flags & 2 ? "keyup" : "keydown";
      fprintf(stderr, "user32: SendInput %s %s (vk 0x%x)\n", what, name, in->u.ki.vk); XDO((char *)what, (char *)name);
    } else if (in->type == 0) {
      unsigned f = in->u.mi.flags;
      if (f & 0x02) { fprintf(stderr, "user32: SendInput left down at %d,%d\n", cx, cy); XDO("mousedown", "1"); }
      if (f & 0x04) { fprintf(stderr, "user32: SendInput left up at %d,%d\n", cx, cy); XDO("mouseup", "1"); }
      if (f & 0x08) { fprintf(stderr, "user32: SendInput right down at %d,%d\n", cx, cy); XDO("mousedown", "3"); }
      if (f & 0x10) { fprintf(stderr, "user32: SendInput right up at %d,%d\n", cx, cy); XDO("mouseup", "3"); }
      if (f & 0x800) {
        int delta = (int)in->u.mi.data / 120; snprintf(notches, sizeof notches, "%d", delta < 0 ? -delta : delta);
        fprintf(stderr, "user32: SendInput wheel %d notches at %d,%d\n", delta, cx, cy);
        XDO("click", "--repeat", notches, delta > 0 ? "4" : "5");
      }
    }
  }
  flush();
  return count;
}
