/*
 * Stand-in for WebView2Loader.dll: a native library that Program.Main loads with LoadLibraryEx
 * before the window opens. The browser itself is driven by the managed WebView2 stand-in, so this
 * library only has to exist and load.
 */
int WebView2LoaderPresent(void)
{
    return 1;
}
