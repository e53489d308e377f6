/* Stand-in for the Windows API functions the ground station calls (user32, gdi32, dwmapi, imm32,
 * avicap32). These machines run the program under Mono, which has none of them. Every call
 * answers as Windows does when the thing asked for is not there: no window found, no message
 * result, no device context, no capture driver, no size. Out parameters are cleared. Built as
 * libwrgswin32.so beside the program; WaterRocketGroundStation.exe.config maps the DLL names to it.
 */
#include <stdint.h>
#include <string.h>

typedef intptr_t H;
typedef int BOOL;

static void clear(void *p, size_t n) { if (p) memset(p, 0, n); }

/* user32: windows and messages */
H FindWindow(const void *cls, const void *title) { return 0; }
H FindWindowEx(H parent, H after, const void *cls, const void *title) { return 0; }
H FindWindowExA(H parent, H after, const void *cls, const void *title) { return 0; }
H SendMessage(H w, unsigned msg, H wp, H lp) { return 0; }
H SendMessageW(H w, unsigned msg, H wp, H lp) { return 0; }
BOOL PostMessageW(H w, unsigned msg, H wp, H lp) { return 0; }
BOOL EnumWindows(void *callback, H parameter) { return 1; }
BOOL EnumChildWindows(H parent, void *callback, H parameter) { return 1; }
H GetWindow(H w, unsigned command) { return 0; }
H WindowFromPoint(int64_t point) { return 0; }
BOOL IsWindow(H w) { return 0; }
BOOL IsWindowVisible(H w) { return 0; }
BOOL ShowWindow(H w, int command) { return 0; }
BOOL DestroyWindow(H w) { return 0; }
BOOL MoveWindow(H w, int x, int y, int width, int height, BOOL repaint) { return 0; }
BOOL SetWindowPos(H w, H after, int x, int y, int width, int height, unsigned flags) { return 0; }
int GetWindowLong(H w, int index) { return 0; }
int GetWindowLongW(H w, int index) { return 0; }
int SetWindowLong(H w, int index, int value) { return 0; }
BOOL GetWindowRect(H w, void *rect) { clear(rect, 16); return 0; }
BOOL GetClientRect(H w, void *rect) { clear(rect, 16); return 0; }
int GetWindowText(H w, uint16_t *text, int capacity) { if (text && capacity > 0) text[0] = 0; return 0; }
int GetClassName(H w, uint16_t *text, int capacity) { if (text && capacity > 0) text[0] = 0; return 0; }
unsigned GetWindowThreadProcessId(H w, unsigned *process) { if (process) *process = 0; return 0; }
BOOL GetComboBoxInfo(H w, void *info) { return 0; }
BOOL RedrawWindow(H w, H rect, H region, unsigned flags) { return 0; }
BOOL ValidateRect(H w, H rect) { return 0; }
BOOL PrintWindow(H w, H dc, unsigned flags) { return 0; }
H GetDC(H w) { return 0; }
H GetWindowDC(H w) { return 0; }
int ReleaseDC(H w, H dc) { return 0; }
BOOL SetLayeredWindowAttributes(H w, unsigned key, unsigned char alpha, unsigned flags) { return 0; }
BOOL UpdateLayeredWindow(H w, H dst, H location, H size, H src, H origin, unsigned key, H blend, unsigned flags) { return 0; }
BOOL SystemParametersInfo(unsigned action, unsigned parameter, BOOL *value, unsigned flags) { if (value) *value = 0; return 0; }
void mouse_event(unsigned flags, unsigned dx, unsigned dy, unsigned data, uintptr_t extra) { }

/* gdi32 */
H CreateCompatibleDC(H dc) { return 0; }
H SelectObject(H dc, H item) { return 0; }
BOOL DeleteDC(H dc) { return 0; }
BOOL DeleteObject(H item) { return 0; }
BOOL GdiFlush(void) { return 1; }

/* dwmapi: no compositor to wait for */
int DwmFlush(void) { return 0; }

/* imm32: no input method, so no virtual key behind VK_PROCESSKEY */
unsigned ImmGetVirtualKey(H w) { return 0; }

/* avicap32: no Video for Windows capture driver */
H capCreateCaptureWindowW(const uint16_t *title, unsigned style, int x, int y, int width, int height, H parent, int id) { return 0; }
BOOL capGetDriverDescriptionW(int index, uint16_t *name, int nameCapacity, uint16_t *version, int versionCapacity)
{
    if (name && nameCapacity > 0) name[0] = 0;
    if (version && versionCapacity > 0) version[0] = 0;
    return 0;
}
