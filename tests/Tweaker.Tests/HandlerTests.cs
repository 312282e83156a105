/*
 * Tests the Windows handlers' pure helpers without touching the live system. They check that the
 * handler registry covers every Customize option and that admin need follows the registry hive.
 * They also check that each handler's text form for values parses and formats consistently. Values
 * travel as ActionState (existence flag, kind name, data text), the same type snapshot entries
 * keep as Before and After, so these round trips guard saved states.
 */
using System.Text.Json;
using Microsoft.Win32;
using Tweaker.Core.Model;
using Tweaker.Runtime.Customize;
using Tweaker.Windows.Handlers;

namespace Tweaker.Tests;

/// <summary>The Windows handlers' plain rules: value formats, the StartupApproved blob, admin by hive.</summary>
public sealed class HandlerTests
{
    /// <summary>
    /// Turns any CLR value into a JsonElement, in the same form a tweak definition's Value field is
    /// read from JSON.
    /// </summary>
    private static JsonElement J(object v) => JsonSerializer.SerializeToElement(v);

    [Fact]
    public void EveryCustomizeOptionHasAHandlerATargetAndTheSettingsAdminNeed()
    {
        var registry = WindowsHandlers.CreateRegistry();
        foreach (var s in CustomSettings.All)
        {
            var admin = false;
            // Every option of a setting is turned into a tweak and every resulting action is
            // checked. The setting's RequiresAdmin must equal the OR over all of them, so one
            // admin-only action anywhere makes the whole setting need admin.
            foreach (var action in s.Options.SelectMany(o => CustomSettings.ToTweak(s, o).Actions))
            {
                var handler = registry.Find(action);
                Assert.NotNull(handler);
                Assert.NotNull(handler.Target(action));
                admin |= handler.RequiresAdmin(action);
            }
            Assert.Equal(s.RequiresAdmin, admin);
        }
    }

    [Theory]
    [InlineData("HKCU", false)]
    [InlineData("hkey_current_user", false)]
    [InlineData("HKLM", true)]
    [InlineData("HKU", true)]
    public void RequiresAdminByHive(string hive, bool admin)
    {
        var registry = WindowsHandlers.CreateRegistry();
        TweakAction[] actions =
        [
            new RegistryAction { Hive = hive, Key = "K", Name = "N" },
            new RegistryKeyAction { Hive = hive, Key = "K" },
            new StartupApprovedAction { Hive = hive, Folder = "Run", Name = "N" },
        ];
        Assert.All(actions, a => Assert.Equal(admin, registry.Find(a)!.RequiresAdmin(a)));
        // Changing a service's start type needs admin whatever the service or start type.
        Assert.True(registry.Find(new ServiceStartAction { Service = "S", StartType = "MANUAL" })!
            .RequiresAdmin(new ServiceStartAction { Service = "S", StartType = "MANUAL" }));
    }

    [Theory]
    [InlineData(null, true)]
    [InlineData("020000000000000000000000", true)]
    [InlineData("060000000000000000000000", true)]
    [InlineData("0300000012A4C3F1B5D9DA01", false)]
    [InlineData("070000000000000000000000", false)]
    public void StartupApprovedFirstByteDecides(string? data, bool enabled) =>
        Assert.Equal(enabled, StartupApprovedHandler.IsEnabled(data is null ? ActionState.Absent : new(true, "BINARY", data)));

    [Fact]
    public void StartupApprovedEncodeFlipsOnlyWhenNeeded()
    {
        // Disabling an absent entry writes a new 12-byte value: 03 followed by zeros.
        var disabled = StartupApprovedHandler.Encode(false, ActionState.Absent);
        Assert.Equal(new ActionState(true, "BINARY", "030000000000000000000000"), disabled);
        var stamped = new ActionState(true, "BINARY", "0300000012A4C3F1B5D9DA01");
        // When the state already matches the request, the same instance comes back untouched with
        // its trailing bytes. Enabling rewrites the value to 02 followed by zeros. Enabling an
        // Absent entry leaves it Absent.
        Assert.Same(stamped, StartupApprovedHandler.Encode(false, stamped));
        Assert.Equal("020000000000000000000000", StartupApprovedHandler.Encode(true, stamped).Data);
        Assert.Same(ActionState.Absent, StartupApprovedHandler.Encode(true, ActionState.Absent));
    }

    [Fact]
    public void PowerValueRoundTripsAndNeedsBothSides()
    {
        Assert.Equal("ac=5;dc=10", PowerSettingHandler.Format(5, 10));
        Assert.Equal((5u, 10u), PowerSettingHandler.Parse("ac=5;dc=10"));
        // Parse accepts the two keys in either order, in any case and with surrounding spaces, but
        // throws FormatException if either side is missing.
        Assert.Equal((1u, 0u), PowerSettingHandler.Parse(" DC=0 ; AC=1 "));
        Assert.Throws<FormatException>(() => PowerSettingHandler.Parse("ac=5"));
    }

    [Theory]
    [InlineData(2, true, "AUTOMATIC_DELAYED")]
    [InlineData(2, false, "AUTOMATIC")]
    [InlineData(3, false, "MANUAL")]
    [InlineData(4, false, "DISABLED")]
    public void ServiceStartTypeRoundTrips(int start, bool delayed, string text)
    {
        // Start 2 with the delayed flag maps to AUTOMATIC_DELAYED, and Parse reverses each mapping
        // exactly.
        Assert.Equal(text, ServiceStartHandler.Format(start, delayed));
        Assert.Equal((start, delayed), ServiceStartHandler.Parse(text));
    }

    [Theory]
    [InlineData("<Settings><Enabled>false</Enabled></Settings>", false)]
    [InlineData("<Settings><Enabled>true</Enabled></Settings>", true)]
    [InlineData("<Settings><Hidden>true</Hidden></Settings>", true)]
    public void TaskStateFromXmlRoundTrips(string settings, bool enabled)
    {
        // The Triggers element also holds Enabled=false, but the expected results show that only
        // the Settings element counts; when Settings has no Enabled element, the task reads as
        // enabled.
        var xml = "<?xml version=\"1.0\" encoding=\"UTF-16\"?><Task xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">"
            + "<Triggers><Enabled>false</Enabled></Triggers>" + settings + "</Task>";
        Assert.Equal(enabled, ScheduledTaskHandler.EnabledInXml(xml));
        Assert.Equal(enabled, ScheduledTaskHandler.Parse(ScheduledTaskHandler.Format(enabled)));
    }

    [Theory]
    [InlineData("mouse", " 1, 6,10", "1,6,10")]
    [InlineData("keyboardSpeed", "31", "31")]
    [InlineData("stickyKeysHotkey", "0", "0")]
    [InlineData("menuShowDelay", "400", "400")]
    [InlineData("mouse", "0,0", null)]
    [InlineData("mouse", "3,6,10", null)]
    [InlineData("keyboardDelay", "4", null)]
    [InlineData("filterKeysHotkey", "2", null)]
    [InlineData("cursorSpeed", "1", null)]
    [InlineData("menuShowDelay", null, null)]
    public void SystemParameterValueParsing(string parameter, string? value, string? normalised)
    {
        // Valid input is normalised, for example spaces are trimmed inside the mouse triple.
        // Rejected values, including null and a mouse value with only two parts, throw
        // ArgumentException instead of returning a default.
        if (normalised is null) Assert.Throws<ArgumentException>(() => SpiValue.Parse(parameter, value));
        else Assert.Equal(normalised, SpiValue.Format(SpiValue.Parse(parameter, value)));
    }

    [Fact]
    public void RegistryValuesRoundTripThroughTheirTextForm()
    {
        (RegKind Kind, object Json, string Data, object Value, RegistryValueKind RegistryKind)[] cases =
        [
            (RegKind.Dword, -1, "4294967295", -1, RegistryValueKind.DWord),
            (RegKind.Qword, "5", "5", 5L, RegistryValueKind.QWord),
            (RegKind.Sz, "1", "1", "1", RegistryValueKind.String),
            (RegKind.MultiSz, new[] { @"?:\pagefile.sys" }, @"[""?:\\pagefile.sys""]", new[] { @"?:\pagefile.sys" }, RegistryValueKind.MultiString),
            (RegKind.Binary, "0a0B", "0A0B", new byte[] { 10, 11 }, RegistryValueKind.Binary),
        ];
        foreach (var c in cases)
        {
            var state = RegValue.FromJson(c.Kind, J(c.Json));
            Assert.Equal(new ActionState(true, RegValue.KindName(c.Kind), c.Data), state);
            var (value, kind) = RegValue.ToValue(state);
            Assert.Equal(c.Value, value);
            Assert.Equal(c.RegistryKind, kind);
            // ToState must rebuild exactly the state FromJson produced, so the text form survives
            // a round trip through the registry value.
            Assert.Equal(state, RegValue.ToState(value, kind));
        }
    }

    [Fact]
    public void BootOptionsParsedFromBcdeditOutput()
    {
        var options = BootOptionHandler.ParseEnum(
            "Windows Boot Loader\r\n-------------------\r\nidentifier              {current}\r\n"
            + "useplatformclock        Yes\r\ntscsyncpolicy           Enhanced\r\n"
            + "displayorder            {a}\r\n                        {b}\r\n");
        // Keys match in any case, and a value continued on following lines (displayorder) keeps
        // only its first line. Normalize maps true and off to Yes and No.
        Assert.Equal("Yes", options["useplatformclock"]);
        Assert.Equal("Enhanced", options["TSCSYNCPOLICY"]);
        Assert.Equal("{a}", options["displayorder"]);
        Assert.Equal("Yes", BootOptionHandler.Normalize("true"));
        Assert.Equal("No", BootOptionHandler.Normalize("off"));
    }
}
