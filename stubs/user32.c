/*
 * Stand-in for Windows' user32.dll and the KCP pendant's keyboard driver, for running KCPKeyHandling
 * where Windows is not. Built with gcc into libuser32.so, which Mono loads for DllImport("user32.dll").
 * It keeps one low-level keyboard and one low-level mouse hook procedure and a key state table;
 * keybd_event and mouse_event play the pendant and the mouse, calling the hook procedure on the
 * calling thread as Windows would on the hooking thread.
 */
#include <stdint.h>
#include <string.h>

#define WH_KEYBOARD_LL		13
#define WH_MOUSE_LL			14
#define HC_ACTION			0

#define WM_KEYDOWN			0x0100
#define WM_KEYUP			0x0101
#define WM_MOUSEMOVE		0x0200

#define KEYEVENTF_EXTENDEDKEY	0x1
#define KEYEVENTF_KEYUP			0x2

#define LLKHF_EXTENDED		0x01
#define LLKHF_INJECTED		0x10
#define LLKHF_ALTDOWN		0x20
#define LLKHF_UP			0x80

typedef int (*HookProc)(int code, intptr_t wParam, intptr_t lParam);

typedef struct
{
	int32_t		vkCode;
	int32_t		scanCode;
	int32_t		flags;
	int32_t		time;
	uintptr_t	dwExtraInfo;
} KBDLLHOOKSTRUCT;

typedef struct
{
	int32_t		x;
	int32_t		y;
	int32_t		mouseData;
	int32_t		flags;
	int32_t		time;
	uintptr_t	dwExtraInfo;
} MSLLHOOKSTRUCT;

static volatile HookProc	keyboardHook;
static volatile HookProc	mouseHook;
static volatile int			keyDown[256];
static volatile int			keyToggled[256];
static int					eventTime;

void *SetWindowsHookEx(int hookType, HookProc proc, void *hMod, int threadId)
{
	if (hookType == WH_KEYBOARD_LL) { keyboardHook = proc; return (void *) &keyboardHook; }
	if (hookType == WH_MOUSE_LL)    { mouseHook = proc;    return (void *) &mouseHook; }
	return 0;
}

int UnhookWindowsHookEx(void *hook)
{
	if (hook == (void *) &keyboardHook) keyboardHook = 0;
	else if (hook == (void *) &mouseHook) mouseHook = 0;
	else return 0;
	return 1;
}

int CallNextHookEx(void *hook, int code, intptr_t wParam, intptr_t lParam)
{
	return 0;
}

short GetAsyncKeyState(int vk)
{
	return (vk >= 0 && vk < 256 && keyDown[vk]) ? (short) 0x8000 : 0;
}

short GetKeyState(int vk)
{
	return (short) (GetAsyncKeyState(vk) | ((vk >= 0 && vk < 256) ? keyToggled[vk] : 0));
}

void keybd_event(uint8_t vk, uint8_t scan, uint32_t flags, uintptr_t extra)
{
	KBDLLHOOKSTRUCT kbs;
	int isUp = (flags & KEYEVENTF_KEYUP) != 0;
	HookProc proc = keyboardHook;

	memset(&kbs, 0, sizeof(kbs));
	kbs.vkCode = vk;
	kbs.scanCode = scan;
	kbs.flags = LLKHF_INJECTED | (isUp ? LLKHF_UP : 0) | ((flags & KEYEVENTF_EXTENDEDKEY) ? LLKHF_EXTENDED : 0)
		| ((keyDown[0x12] || keyDown[0xA4] || keyDown[0xA5]) ? LLKHF_ALTDOWN : 0);
	kbs.time = ++eventTime;
	kbs.dwExtraInfo = extra;

	if (proc != 0 && proc(HC_ACTION, isUp ? WM_KEYUP : WM_KEYDOWN, (intptr_t) &kbs) != 0)
		return;

	if (!isUp) keyToggled[vk] ^= 1;
	keyDown[vk] = !isUp;
}

void mouse_event(uint32_t flags, int32_t dx, int32_t dy, int32_t data, uintptr_t extra)
{
	MSLLHOOKSTRUCT ms;
	HookProc proc = mouseHook;

	memset(&ms, 0, sizeof(ms));
	ms.x = dx;
	ms.y = dy;
	ms.mouseData = data;
	ms.flags = flags;
	ms.time = ++eventTime;
	ms.dwExtraInfo = extra;

	if (proc != 0)
		proc(HC_ACTION, WM_MOUSEMOVE, (intptr_t) &ms);
}
