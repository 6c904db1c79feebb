/* Stand-in for the Windows calls that the add-in imports from imm32.dll and user32.dll (Windows'
 * IME and window manager do not run here): one input context whose conversion mode is kept in
 * memory, 0 (English) at start, and one foreground window. Every window belongs to this process. */
#include <unistd.h>

static int conversion, sentence;
static void *foreground;

void *ImmGetContext(void *hwnd) { return &conversion; }

int ImmReleaseContext(void *hwnd, void *himc) { return himc == &conversion; }

int ImmGetConversionStatus(void *himc, int *lpConversion, int *lpSentence)
{
    if (himc != &conversion) return 0;
    *lpConversion = conversion;
    *lpSentence = sentence;
    return 1;
}

int ImmSetConversionStatus(void *himc, int fdwConversion, int fdwSentence)
{
    if (himc != &conversion) return 0;
    conversion = fdwConversion;
    sentence = fdwSentence;
    return 1;
}

void *GetForegroundWindow(void) { return foreground; }

int SetForegroundWindow(void *hwnd)
{
    foreground = hwnd;
    return 1;
}

unsigned GetWindowThreadProcessId(void *hwnd, unsigned *lpdwProcessId)
{
    if (lpdwProcessId) *lpdwProcessId = (unsigned)getpid();
    return (unsigned)getpid();
}
