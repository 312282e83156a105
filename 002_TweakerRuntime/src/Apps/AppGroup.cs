namespace Tweaker.Runtime.Apps;

/// <summary>Группа, в которую отнесено приложение.</summary>
public enum AppGroup { Recommended, Optional, Keep, System }
