// net48 lacks the DPI-mode API that ApplicationConfiguration.Initialize calls.
namespace System.Windows.Forms;

internal enum HighDpiMode
{
    SystemAware
}

internal static class ApplicationHighDpiExtensions
{
    extension(Application)
    {
        // .NET Framework sets no DPI mode at run time, so the mode is never set.
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }
}
