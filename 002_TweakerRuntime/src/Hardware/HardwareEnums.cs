/*
 * Enums for fan modes, kinds of GPU setting, a hardware item's status and a provider's readiness.
 */
namespace Tweaker.Runtime.Hardware;

public enum FanMode { Quiet, Balanced, FullCooling, Custom }

public enum GpuSettingKind { Toggle, Choice, Number, Action }

public enum HardwareStatus { Supported, Unavailable, AlreadyOptimal, ActionRecommended }

public enum ProviderState { Ready, DriverMissing, SdkUnavailable, NoSupportedGpu, GpuUnavailable, Error }
