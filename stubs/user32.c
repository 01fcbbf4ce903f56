/* Stand-in for Windows' user32.dll, built as libuser32.so by stubs/machine.sh: only SendMessage,
 * which CnxTester calls to close the browser's window. On the stand-in machine a browser's window
 * handle is its process id (stubs/iexplore.c), so closing it terminates that process. */
#include <signal.h>
#include <stdint.h>

#define WM_SYSCOMMAND 0x0112
#define SC_CLOSE 0xF060

int SendMessage(intptr_t hWnd, int wMsg, intptr_t wParam, intptr_t lParam)
{
    /* A handle of 0 names no window; kill(0, ...) would hit the whole process group. */
    if (wMsg == WM_SYSCOMMAND && wParam == SC_CLOSE && hWnd != 0)
        kill((pid_t)hWnd, SIGTERM);
    return 0;
}
