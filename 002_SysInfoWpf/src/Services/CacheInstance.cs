namespace SysInfoWpf.Services;

/// <summary>One cache from GetLogicalProcessorInformationEx: level, type (0 unified, 1 instruction, 2 data), size, line size, associativity and the logical processors sharing it.</summary>
public sealed record CacheInstance(int Level, int Type, long SizeBytes, int LineSize, int Associativity, ulong Mask, int Group);
