namespace Tweaker.Runtime.Customize;

/// <summary>Which control a setting is shown with.</summary>
public enum SettingControl { Switch, Segmented, Dropdown }

/// <summary>What it takes for a setting to take effect.</summary>
public enum SettingRefresh { Live, Explorer, SignOut }
