using System.Runtime.InteropServices;

namespace DraleRia
{
    /// <summary>
    /// Sets the default printer through winspool.drv, the second try in ProcessPrinter.
    /// </summary>
    public static class myPrinters
    {
        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool SetDefaultPrinter(string Name);
    }
}
