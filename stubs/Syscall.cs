// Stand-in for Mono.Posix's Mono.Unix.Native.Syscall: open, read, mmap and close of the board's
// DRAM driver node /dev/daio_mmap_MBRam<dut id>, which this machine lacks. Each stand-in board
// attaches its DRAM under its node's path; any other path fails as a missing file does (-1).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Mono.Unix.Native
{
    [Flags]
    public enum OpenFlags
    {
        O_RDWR = 2,
        O_SYNC = 0x101000
    }

    [Flags]
    public enum MmapProts
    {
        PROT_READ = 1,
        PROT_WRITE = 2
    }

    [Flags]
    public enum MmapFlags
    {
        MAP_SHARED = 1
    }

    public static class Syscall
    {
        private static readonly Dictionary<string, byte[]> Nodes = new Dictionary<string, byte[]>();
        private static readonly List<byte[]> Descriptors = new List<byte[]>();

        /// <summary>Makes a board's DRAM reachable under its driver node's path.</summary>
        internal static void Attach(string pathname, byte[] pinnedDram)
        {
            lock (Nodes) Nodes[pathname] = pinnedDram;
        }

        public static int open(string pathname, OpenFlags flags)
        {
            lock (Nodes)
            {
                if (!Nodes.TryGetValue(pathname, out byte[] dram)) return -1;
                Descriptors.Add(dram);
                return Descriptors.Count - 1;
            }
        }

        /// <summary>The driver answers a zero-length read into no buffer with its DRAM size.</summary>
        public static long read(int fd, IntPtr buf, ulong count)
        {
            lock (Nodes)
            {
                if (fd < 0 || fd >= Descriptors.Count || Descriptors[fd] == null || buf != IntPtr.Zero || count != 0) return -1;
                return Descriptors[fd].Length;
            }
        }

        /// <summary>Closing the descriptor leaves a mapping made through it in place.</summary>
        public static int close(int fd)
        {
            lock (Nodes)
            {
                if (fd < 0 || fd >= Descriptors.Count || Descriptors[fd] == null) return -1;
                Descriptors[fd] = null;
                return 0;
            }
        }

        public static IntPtr mmap(IntPtr start, ulong length, MmapProts prot, MmapFlags flags, int fd, long offset)
        {
            lock (Nodes)
            {
                if (fd < 0 || fd >= Descriptors.Count || Descriptors[fd] == null || (long)length + offset > Descriptors[fd].Length) return new IntPtr(-1);
                return Marshal.UnsafeAddrOfPinnedArrayElement(Descriptors[fd], (int)offset);
            }
        }
    }
}
