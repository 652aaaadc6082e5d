using System;
using System.Globalization;
using System.IO;
using Stubs;

namespace Example
{
    /// <summary>
    /// Runs a job of the STA80xx algorithm on a stand-in board for socket 0:
    /// Example &lt;mcu id, hex&gt; &lt;image file&gt; &lt;read-back file&gt;
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: Example <mcu id, hex> <image file> <read-back file>");
                return 2;
            }

            var board = new Board(0);
            Console.WriteLine($"Board socket 0: chip id 0x{board.Chip.Id:X8}, flash size 0x{board.Chip.Flash.Length:X} bytes");
            var host = new Host(board, uint.Parse(args[0], NumberStyles.HexNumber), File.ReadAllBytes(args[1]), Console.Out);
            bool passed = host.RunJob();
            if (host.ReadBack != null) File.WriteAllBytes(args[2], host.ReadBack);
            return passed ? 0 : 1;
        }
    }
}
