/*
 * Stand-in for the Windows user32.dll: not the real one; written for Valsaza's callers
 * (App: FindWindow, SetForegroundWindow, ShowWindowAsync; ChatForm: SendMessage, FlashWindow,
 * GetForegroundWindow). Under Mono each of these throws EntryPointNotFoundException without it.
 * There are no Win32 windows here, so each does nothing and returns 0 / FALSE / NULL.
 * Built as libuser32.so and mapped by <dllmap dll="user32.dll" ...> in the program's .config.
 * BOOL is a 4-byte int, as the P/Invoke marshaller passes a C# bool by default.
 */
#include <stddef.h>

/* App.FindWindow(string className, string windowName): no window found. */
int FindWindow(const char *className, const char *windowName)
{
	return 0;
}

/* App.SetForegroundWindow(IntPtr hWnd) */
int SetForegroundWindow(void *hWnd)
{
	return 0;
}

/* App.ShowWindowAsync(IntPtr hWnd, int nCmdShow) */
int ShowWindowAsync(void *hWnd, int nCmdShow)
{
	return 0;
}

/* ChatForm.SendMessage(IntPtr hWnd, int wMsg, IntPtr wParam, IntPtr lParam) */
int SendMessage(void *hWnd, int wMsg, void *wParam, void *lParam)
{
	return 0;
}

/* ChatForm.FlashWindow(IntPtr hwnd, bool bInvert) */
int FlashWindow(void *hwnd, int bInvert)
{
	return 0;
}

/* ChatForm.GetForegroundWindow(): no foreground window. */
void *GetForegroundWindow(void)
{
	return NULL;
}
