using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Foundation.Interop.Memory.Example
{
    /// <summary>
    /// Pins the integers given on the command line, reads them back from the pinned address and prints them, then
    /// releases the pin.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int[] values;
            try
            {
                values = args.Select(int.Parse).ToArray();
            }
            catch (FormatException exception)
            {
                Console.Error.WriteLine($"usage: Foundation.Interop.Memory.Example.exe <integer>...: {exception.Message}");
                return 2;
            }

            PinnedPrimitiveArray<int> pinned = MemoryReference.Create(values);
            int[] read = new int[values.Length];
            Marshal.Copy(pinned.Address, read, 0, read.Length);
            Console.WriteLine($"Read from pinned memory at 0x{pinned.Address.ToInt64():X}: {string.Join(" ", read)}");

            pinned.Dispose();
            Console.WriteLine($"Disposed: the handle is {(pinned.IsInvalid ? "now invalid" : "still valid")}.");
            return 0;
        }
    }
}
