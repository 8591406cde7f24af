/* Stand-in for Windows' user32.dll, which Mono on Linux does not have: not the real library.
 * It holds only the four calls that SharePointLib declares, with the signatures of its DllImports,
 * and answers as a window that has no extended style and accepts every call. */

int GetWindowLong(void *hwnd, int index)
{
    return 0;
}

int SetWindowLong(void *hwnd, int index, int newStyle)
{
    return 0;
}

int SetWindowPos(void *hwnd, void *hwndInsertAfter, int x, int y, int width, int height, unsigned int flags)
{
    return 1;
}

int SetForegroundWindow(void *hwnd)
{
    return 1;
}
