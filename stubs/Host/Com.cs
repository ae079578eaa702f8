// Stand-in for the host program's COM helper and its colour generator.
using System.Runtime.InteropServices;

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        private const int MK_E_UNAVAILABLE = unchecked((int)0x800401E3);

        /// <summary>
        /// The running object registered for the ProgID. Where the platform has no COM, this fails
        /// as it does for a program that isn't running.
        /// </summary>
        public static object GetActiveObject(string progId)
        {
            if (!OperatingSystem.IsWindows())
            {
                throw new COMException("Operation unavailable: this platform has no COM.", MK_E_UNAVAILABLE);
            }
            Marshal.ThrowExceptionForHR(CLSIDFromProgID(progId, out var clsid));
            Marshal.ThrowExceptionForHR(GetActiveObject(ref clsid, IntPtr.Zero, out var activeObject));
            return activeObject;
        }

        [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
        private static extern int CLSIDFromProgID(string progId, out Guid clsid);

        [DllImport("oleaut32.dll")]
        private static extern int GetActiveObject(ref Guid clsid, IntPtr reserved, [MarshalAs(UnmanagedType.IUnknown)] out object activeObject);
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class RandomColorGenerator
    {
        /// <summary>A colour picked from the text, the same for the same text in every run.</summary>
        public static int GetRandomColor(string text)
        {
            var hash = 2166136261;
            foreach (var character in text)
            {
                hash = (hash ^ character) * 16777619;
            }
            return ColorHelper.RgbValuesToColor(64 + (int)(hash & 0x7F), 64 + (int)((hash >> 8) & 0x7F), 64 + (int)((hash >> 16) & 0x7F));
        }
    }
}
