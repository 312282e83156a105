namespace Tweaker.Runtime.Apps;

/// <summary>The group an app is placed in.</summary>
public enum AppGroup { Recommended, Optional, Keep, System }
