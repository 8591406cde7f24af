using System;

namespace SharePointLib.Example
{
    /// <summary>
    /// Usage: Example.exe SITE-URL [FILE ...]. Tests the connection, then uploads each file,
    /// printing each call's return value and outcome.
    /// </summary>
    public static class Example
    {
        public static void Main(string[] args)
        {
            DORRAVELSharePoint sharePoint = new DORRAVELSharePoint();
            int ret = sharePoint.ConnectTest(args[0], IntPtr.Zero);
            Console.WriteLine("ConnectTest: {0} {1} {2}", ret, sharePoint.GetErrorID(), sharePoint.GetErrorMessage());
            for (int i = 1; i < args.Length; i++)
            {
                ret = sharePoint.Upload(args[0], args[i], IntPtr.Zero);
                Console.WriteLine("Upload {0}: {1} {2} {3}", args[i], ret, sharePoint.GetErrorID(), sharePoint.GetErrorMessage());
            }
        }
    }
}
