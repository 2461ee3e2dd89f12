/* Stand-in for Windows' user32.dll ShowWindow, built as libuser32.so for Mono:
   there are no windows here, so hiding the console is a no-op that succeeds. */
int ShowWindow(void *hWnd, int nCmdShow)
{
    return 1;
}
