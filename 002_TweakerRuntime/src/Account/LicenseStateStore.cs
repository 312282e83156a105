using Tweaker.Core.Logging;

namespace Tweaker.Runtime.Account;

/// <summary>Keeps the licence state encrypted with DPAPI for the current user.</summary>
public sealed class LicenseStateStore
{
    private readonly ProtectedJsonFile<LicenseCache> _file;

    public LicenseStateStore(string path, ILog? log = null) =>
        _file = new ProtectedJsonFile<LicenseCache>(path, "Tweaker.LicenseState.v1", log);

    public LicenseCache? Load() => _file.Load();

    public void Save(LicenseCache state) => _file.Save(state);

    public void Clear() => _file.Clear();
}
