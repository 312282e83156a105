/*
 * Checks GPU provider selection and driver error handling on a host without GPU hardware. The
 * factory falls back to UnsupportedGpuProvider with a reason, primary selection ranks vendors
 * before memory, the NVML and ADLX session openers report a missing driver library, and
 * NvmlException maps status codes to flags and text.
 */
using Tweaker.Core.Logging;
using Tweaker.Runtime.Hardware;
using Tweaker.Windows.Gpu;

namespace Tweaker.Tests;

public sealed class GpuTests
{
	[Fact]
	public void FactoryWithoutAGpuEndsInTheUnsupportedProviderWithItsReason()
	{
		// As the Hardware page calls it; on this host there is no PnP tree, so no adapter is found.
		using IGpuTuningProvider provider = GpuProviderFactory.Create(new FileLog(Path.Combine(Path.GetTempPath(), "tweaker-gpu-tests"), LogLevel.Error));

		Assert.IsType<UnsupportedGpuProvider>(provider);
		Assert.Equal(ProviderState.NoSupportedGpu, provider.State);
		Assert.Equal("No supported NVIDIA or AMD graphics card was found.", provider.StateMessage);
		Assert.Equal(GpuVendor.Unknown, provider.Vendor);
		Assert.Null(provider.ReadTelemetry().TemperatureC);
	}

	[Fact]
	public void PrimaryPrefersNvidiaOrAmdThenTheMostMemory()
	{
		GpuDevice intel = new(GpuVendor.Intel, "Intel UHD Graphics", null, @"PCI\VEN_8086&DEV_9BC4", 128);
		GpuDevice apu = new(GpuVendor.Amd, "AMD Radeon Graphics", null, @"PCI\VEN_1002&DEV_1681", 512);
		GpuDevice card = new(GpuVendor.Nvidia, "NVIDIA GeForce RTX 4070", null, @"PCI\VEN_10DE&DEV_2786", 12288);

		// The Intel device is never picked while an Nvidia or Amd device is present, and an empty
		// list yields null rather than throwing.
		Assert.Same(card, GpuDevices.Primary([intel, apu, card]));
		Assert.Same(apu, GpuDevices.Primary([intel, apu]));
		Assert.Null(GpuDevices.Primary([]));
	}

	[Fact]
	public void MissingDriverLibrariesReadAsNotInstalled()
	{
		// NvidiaGpuTuningProvider tells a missing driver from other failures by this exact text.
		Assert.Null(NvmlSession.TryOpen(out string? nvmlError));
		Assert.Equal("NVIDIA driver not installed", nvmlError);

		// The two sessions report a missing library differently: NvmlSession returns null and puts
		// the reason in its out string, whereas AdlxSession returns a NotInstalled status and
		// leaves the session null.
		Assert.Equal(AdlxOpenStatus.NotInstalled, AdlxSession.TryOpen(out IAdlxSession? session, out _));
		Assert.Null(session);
	}

	[Theory]
	[InlineData(15, true, false, false, "the GPU is lost")]
	[InlineData(4, false, true, false, "administrator rights are required")]
	[InlineData(3, false, false, true, "not supported by this GPU or driver")]
	[InlineData(9, false, false, false, "the NVIDIA driver is not loaded")]
	[InlineData(12345, false, false, false, "error 12345")]
	public void NvmlExceptionFlagsAndTextFollowTheCode(int code, bool lost, bool noPermission, bool notSupported, string text)
	{
		// The exception keeps the code and the failing function name, and its flags and
		// description depend on the code alone.
		var ex = new NvmlException(code, "nvmlDeviceSetFanSpeed_v2");

		Assert.Equal((lost, noPermission, notSupported), (ex.GpuLost, ex.NoPermission, ex.NotSupported));
		Assert.Equal(text, NvmlException.Describe(code));
		// An unknown code falls back to the text "error <code>", and the message always names the
		// function, the numeric code and the description.
		Assert.Contains($"nvmlDeviceSetFanSpeed_v2 failed with NVML error {code} ({text})", ex.Message);
	}
}
