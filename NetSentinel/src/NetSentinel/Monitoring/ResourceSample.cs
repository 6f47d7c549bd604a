/*
 * Immutable snapshot of CPU, memory, disk and GPU load figures.
 */
namespace NetSentinel.Monitoring;

public sealed record ResourceSample(double CpuPercent, double MemoryPercent, double MemoryUsedBytes, double MemoryTotalBytes, double DiskReadPerSec, double DiskWritePerSec, double GpuPercent, double GpuMemoryBytes);
