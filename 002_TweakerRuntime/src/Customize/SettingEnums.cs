namespace Tweaker.Runtime.Customize;

/// <summary>Каким элементом показывается настройка.</summary>
public enum SettingControl { Switch, Segmented, Dropdown }

/// <summary>Что нужно, чтобы настройка вступила в силу.</summary>
public enum SettingRefresh { Live, Explorer, SignOut }
