// Stand-in for Mono.Posix's Mono.Unix.Native.Syscall: open, read and mmap of the board's DRAM
// driver node /dev/daio_mmap_MBRam<dut id>, which this machine lacks.
using System;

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
        public static int open(string pathname, OpenFlags flags)
        {
            return -1;
        }

        public static long read(int fd, IntPtr buf, ulong count)
        {
            return -1;
        }

        public static IntPtr mmap(IntPtr start, ulong length, MmapProts prot, MmapFlags flags, int fd, long offset)
        {
            return new IntPtr(-1);
        }
    }
}
