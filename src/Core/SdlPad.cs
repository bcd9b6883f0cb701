namespace BloodborneLauncher.Core;

// SKELETON: helper A replaces this file.
public static class SdlPad
{
    public static void Stop() { }
}
