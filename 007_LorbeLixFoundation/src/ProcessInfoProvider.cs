/*
 * Takes one snapshot of memory use for the current process, the .NET garbage collector and the
 * whole machine, and returns it as an immutable record. Process sizes come from the Process object
 * and heap and collection figures from the GC class. Machine-wide RAM and page-file figures come
 * from the Win32 GlobalMemoryStatusEx call through a native struct. Process and GC byte counts
 * become MiB, system counts become GiB, and ToString formats all of them for one log line.
 */
namespace LorbeLix.Foundation;

using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

public static class ProcessInfoProvider
{
    public static ProcessMemoryInfo GetMemoryInfo()
    {
        // The Process object holds an operating-system handle, so using releases it when the
        // method returns.
        using var proc = Process.GetCurrentProcess();

        // GlobalMemoryStatusEx requires dwLength to hold the struct's size before the call, so it
        // is taken from the marshalled layout.
        var mem = new NativeMethods.MEMORYSTATUSEX
        {
            dwLength = (uint)Marshal.SizeOf<NativeMethods.MEMORYSTATUSEX>()
        };
        NativeMethods.GlobalMemoryStatusEx(ref mem);

        return new ProcessMemoryInfo
        {
            PrivateMb       = ToMb(proc.PrivateMemorySize64),
            WorkingSetMb    = ToMb(proc.WorkingSet64),
            PagedMb         = ToMb(proc.PagedMemorySize64),
            VirtualMb       = ToMb(proc.VirtualMemorySize64),
            GcHeapMb        = ToMb(GC.GetTotalMemory(false)),
            GcAllocatedMb   = ToMb(GC.GetTotalAllocatedBytes(false)),
            SystemAvailableGb = ToGb(mem.ullAvailPhys),
            SystemUsedGb      = ToGb(mem.ullTotalPhys) - ToGb(mem.ullAvailPhys),
            TotalPageFileGb   = ToGb(mem.ullTotalPageFile),
            AvailPageFileGb   = ToGb(mem.ullAvailPageFile),
            UsedCommitGb      = ToGb(mem.ullTotalPageFile - mem.ullAvailPageFile),
            Gen0Collections = GC.CollectionCount(0),
            Gen1Collections = GC.CollectionCount(1),
            Gen2Collections = GC.CollectionCount(2)
        };
    }

    /// <summary>
    /// Dividing by 1024 twice gives MiB, so 1,048,576 bytes becomes 1.0; ToGb divides a third time
    /// to get GiB.
    /// </summary>
    private static double ToMb(long bytes)  => bytes / 1024.0 / 1024.0;
    private static double ToGb(ulong bytes) => bytes / 1024.0 / 1024.0 / 1024.0;

    public record ProcessMemoryInfo
    {
        public double PrivateMb { get; init; }
        public double WorkingSetMb { get; init; }
        public double PagedMb { get; init; }
        public double VirtualMb { get; init; }
        public double GcHeapMb { get; init; }
        public double GcAllocatedMb { get; init; }
        public double SystemUsedGb { get; init; }
        public double SystemAvailableGb { get; init; }
        public double TotalPageFileGb { get; init; }
        public double AvailPageFileGb { get; init; }
        public double UsedCommitGb { get; init; }
        public int Gen0Collections { get; init; }        
        public int Gen1Collections { get; init; }        
        public int Gen2Collections { get; init; }        

        public override string ToString()
            => $"Private={PrivateMb:F2} MiB, " +
               $"WorkingSet={WorkingSetMb:F2} MiB, " +
               $"Paged={PagedMb:F2} MiB, " +
               $"Virtual={VirtualMb:F2} MiB, " +
               $"GCHeap={GcHeapMb:F2} MiB, " +
               $"GCAllocated={GcAllocatedMb:F2} MiB, " +
               $"SystemUsedRAM={SystemUsedGb:F2} GiB, " +
               $"UsedCommitGb={UsedCommitGb:F2} GiB, " +
               $"FreeRAM={SystemAvailableGb:F2} GiB, " +
               $"TotalPageFileGb={TotalPageFileGb:F2} GiB, " +
               $"AvailPageFileGb={AvailPageFileGb:F2} GiB, " +
               $"Gen0={Gen0Collections}, " +
               $"Gen1={Gen1Collections}, " +
               $"Gen2={Gen2Collections}";

    }
}
