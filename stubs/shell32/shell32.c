/* Stand-in for the one Windows shell function Gnosis calls: setting the app's taskbar ID, which
   has no meaning here. Built into libshell32.so beside Gnosis.exe; returns S_OK. */
int SetCurrentProcessExplicitAppUserModelID(const void *appId)
{
    (void)appId;
    return 0;
}
