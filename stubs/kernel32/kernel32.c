/* Stand-in for the Windows API function that Program.Main calls through kernel32.dll; App.config
   maps kernel32.dll to this library where the OS is not Windows. There is no console mode to set. */
int SetConsoleMode(void *handle, unsigned int mode)
{
    return 1;
}
