using Tweaker.Windows.Gpu;

namespace Tweaker.Runtime.Hardware;

/// <summary>Identifies a GPU by vendor, name, driver version and PnP device id.</summary>
public sealed record GpuIdentity(GpuVendor Vendor, string Name, string? DriverVersion, string? PnpDeviceId);

/// <summary>One entry for a selector setting.</summary>
public sealed record GpuChoice(string Value, string Label);
