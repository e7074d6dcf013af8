/* Stand-in for Windows' dwmapi.dll (Desktop Window Manager), which Linux does not have.
   Built as libdwmapi.so beside GarreMex.exe so Mono finds "dwmapi.dll": window attributes change nothing. */
int DwmSetWindowAttribute(void *window, int attribute, const void *value, int size)
{
    (void)window; (void)attribute; (void)value; (void)size;
    return 0;
}
