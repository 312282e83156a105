namespace Tweaker.Core.Model;

/// <summary>
/// Where a tweak is listed. The Performance page has a section for each of the first seven;
/// the rest are the catalogue's older groups and the synthetic tweaks' own categories.
/// </summary>
public enum TweakCategory
{
    Cpu, Hardware, Gpu, Memory, Storage, Network, System,
    Gaming, Performance, Background, Privacy, Debloat, Advanced, Maintenance,
    Startup, Customize,
}

/// <summary>How well the effect is established. Ordered from best to worst evidence.</summary>
public enum Confidence { Verified, StrongEvidence, HardwareDependent, Experimental, Legacy, Rejected, DoNotUse }

/// <summary>Size of the effect. Context and Measurable read "Varies".</summary>
public enum EffectMagnitude { None, Low, Context, Measurable, Medium, High }

/// <summary>What has to restart before a change takes effect.</summary>
public enum RestartRequirement { None, App, SignOut, Reboot }

/// <summary>Ordered: compared with &gt;=.</summary>
public enum SafetyRisk { None, Low, Moderate, High }

/// <summary>Ordered: compared with &gt;=. The name is shown lower-cased.</summary>
public enum SecurityImpact { None, Limited, High }

/// <summary>Ordered: compared with &gt;=. The name is shown lower-cased.</summary>
public enum CompatibilityImpact { None, Minor, Major }

/// <summary>How a registry value is stored.</summary>
public enum RegKind { Dword, Qword, Sz, ExpandSz, MultiSz, Binary }
