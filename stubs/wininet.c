/* Stand-in for Windows' wininet.dll, which AuthForm calls to stop the sign-in dialog's browser from
   keeping cookies: it accepts any option and reports success, as there is no WinINet here. */
int InternetSetOption(void *internet, int option, void *buffer, int bufferLength)
{
    return 1;
}
