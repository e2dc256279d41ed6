/* Stand-in for the two user32 functions that src/Program.cs imports: Mono maps user32.dll to its
 * own support library, which lacks PostMessage. There is no Windows message queue here, so each
 * call is printed to stderr with its arguments and reports success. */
#include <stdint.h>
#include <stdio.h>

int PostMessage(void *hWnd, int msg, intptr_t wParam, intptr_t lParam)
{
    fprintf(stderr, "PostMessage %p 0x%x 0x%lx 0x%lx\n", hWnd, msg, (long)wParam, (long)lParam);
    return 1;
}

int SetWindowPos(void *hWnd, void *hWndInsertAfter, int x, int y, int cx, int cy, unsigned flags)
{
    fprintf(stderr, "SetWindowPos %p %p %d %d %d %d 0x%x\n", hWnd, hWndInsertAfter, x, y, cx, cy, flags);
    return 1;
}
