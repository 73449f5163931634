/* Stand-in for Windows' user32.dll, which these machines lack; it is not the real library.
 * Built by gcc into libuser32.so beside the assembly that needs it (see user32.targets), where Mono
 * binds DllImport("user32.dll") to it. It keeps a desktop of its own: a table of windows (caption,
 * screen rectangle, parent), the foreground window and the cursor position. It sends no messages:
 * a hook is kept and never called. Strings are UTF-16, as in Windows. */
#include <stdint.h>
#include <string.h>

#define MAX_WINDOWS 64
#define MAX_CAPTION 256
#define MAX_HOOKS 16

typedef uint16_t WCHAR;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;
typedef struct {
  uint32_t cbSize;
  RECT rcWindow, rcClient;
  uint32_t dwStyle, dwExStyle, dwWindowStatus, cxWindowBorders, cyWindowBorders;
  uint16_t atomWindowType, wCreatorVersion;
} WINDOWINFO;

typedef struct {
  int used;
  WCHAR caption[MAX_CAPTION];
  int length;
  RECT rect;
  void *parent;
} Window;

static Window windows[MAX_WINDOWS];
static void *foreground;
static POINT cursor;
static void *hooks[MAX_HOOKS];

/* A handle is the index of the window in the table plus one, so that no window has handle 0. */
static Window *find(void *handle) {
  intptr_t index = (intptr_t)handle - 1;
  if (index < 0 || index >= MAX_WINDOWS || !windows[index].used) return NULL;
  return &windows[index];
}

void *CreateWindowExW(uint32_t exStyle, const WCHAR *className, const WCHAR *windowName, uint32_t style,
                      int x, int y, int width, int height, void *parent, void *menu, void *instance, void *param) {
  for (intptr_t i = 0; i < MAX_WINDOWS; i++) {
    if (windows[i].used) continue;
    Window *w = &windows[i];
    memset(w, 0, sizeof *w);
    w->used = 1;
    while (windowName && windowName[w->length] && w->length < MAX_CAPTION - 1) {
      w->caption[w->length] = windowName[w->length];
      w->length++;
    }
    w->rect.left = x;
    w->rect.top = y;
    w->rect.right = x + width;
    w->rect.bottom = y + height;
    w->parent = parent;
    return (void *)(i + 1);
  }
  return NULL;
}

int DestroyWindow(void *handle) {
  Window *w = find(handle);
  if (!w) return 0;
  w->used = 0;
  if (foreground == handle) foreground = NULL;
  return 1;
}

int SetForegroundWindow(void *handle) {
  if (!find(handle)) return 0;
  foreground = handle;
  return 1;
}

void *GetForegroundWindow(void) {
  return foreground;
}

int GetWindowTextLengthW(void *handle) {
  Window *w = find(handle);
  return w ? w->length : 0;
}

int GetWindowTextW(void *handle, WCHAR *text, int maxCount) {
  Window *w = find(handle);
  if (!w || maxCount <= 0) return 0;
  int count = w->length < maxCount - 1 ? w->length : maxCount - 1;
  memcpy(text, w->caption, count * sizeof(WCHAR));
  text[count] = 0;
  return count;
}

/* The stand-in draws no frames: the client area is the whole window. */
int GetWindowInfo(void *handle, WINDOWINFO *info) {
  Window *w = find(handle);
  if (!w || info->cbSize != sizeof(WINDOWINFO)) return 0;
  memset(info, 0, sizeof *info);
  info->cbSize = sizeof(WINDOWINFO);
  info->rcWindow = w->rect;
  info->rcClient = w->rect;
  info->dwWindowStatus = foreground == handle;
  return 1;
}

int SetCursorPos(int x, int y) {
  cursor.x = x;
  cursor.y = y;
  return 1;
}

int GetCursorPos(POINT *point) {
  *point = cursor;
  return 1;
}

void *SetWindowsHookExW(int hookId, void *hookProc, void *module, uint32_t threadId) {
  for (intptr_t i = 0; i < MAX_HOOKS; i++) {
    if (hooks[i]) continue;
    hooks[i] = hookProc;
    return (void *)(i + 1);
  }
  return NULL;
}

int UnhookWindowsHookEx(void *hook) {
  intptr_t index = (intptr_t)hook - 1;
  if (index < 0 || index >= MAX_HOOKS || !hooks[index]) return 0;
  hooks[index] = NULL;
  return 1;
}
