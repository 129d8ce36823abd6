namespace LinuxMonitor.Service.Platform;

/// <summary>
/// Jiffy counters from the <c>cpu</c> line of /proc/stat. The values that matter are the <em>deltas</em>
/// between two samples: busy time against total time.
/// </summary>
public readonly record struct CpuTimes(ulong Busy, ulong Total)
{
    public static double UsagePercent(CpuTimes before, CpuTimes after)
    {
        // A total that has not moved would divide by zero, and a counter that went backwards would
        // wrap the unsigned subtraction, so both give 0.
        if (after.Total <= before.Total || after.Busy < before.Busy)
        {
            return 0;
        }

        // Busy 200→260 and total 1000→1400 give 60 × 100 / 400 = 15%.
        return Math.Clamp((after.Busy - before.Busy) * 100d / (after.Total - before.Total), 0, 100);
    }
}

/// <summary>
/// One mount record from /proc/self/mountinfo: the device and its root (for a bind mount that is
/// the path inside the filesystem), where it is mounted, its filesystem type and where the
/// filesystem comes from (<c>/dev/md3</c>, an NFS path, a FUSE program for SSHFS mounts).
/// </summary>
public record MountInfo(string Device, string? Root, string MountPoint, string FileSystem, string? Source, bool ReadOnly);

/// <summary>
/// One record of /proc/diskstats. Field numbering follows the kernel documentation: 3 reads
/// completed, 4 sectors read, 5 milliseconds reading, 7 writes completed, 8 sectors written,
/// 9 milliseconds writing, 10 I/Os in flight, 12 milliseconds doing I/O.
/// </summary>
public record DiskStats(string Device, string Name, ulong ReadsCompleted, ulong SectorsRead, ulong ReadMilliseconds,
    ulong WritesCompleted, ulong SectorsWritten, ulong WriteMilliseconds, ulong InFlight, ulong IoMilliseconds);
