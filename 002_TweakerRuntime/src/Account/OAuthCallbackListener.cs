using System.Net.Sockets;
using System.Web;

namespace Tweaker.Runtime.Account;

/// <summary>Открывает страницу входа поставщика.</summary>
public interface IBrowserLauncher
{
    /// <summary>
    /// Implementations receive the full sign-in address, which is opened in the user's browser.
    /// </summary>
    void Open(Uri uri);
}

/// <summary>Даёт идентификатор этого компьютера.</summary>
public interface IDeviceIdentityService
{
    /// <summary>
    /// Callers pass the returned identity to the license service when verifying access or
    /// deactivating this device.
    /// </summary>
    Task<DeviceIdentity> GetAsync();
}

/// <summary>Обращения к серверу лицензий.</summary>
public interface ILicenseService
{
    /// <summary>Относит ключ к аккаунту.</summary>
    Task<RedeemResult> RedeemAsync(string accessToken, string licenseKey,
        CancellationToken ct = default);

    /// <summary>Проверяет доступ для аккаунта и устройства <paramref name="device"/>.</summary>
    Task<AccessReply> VerifyAccessAsync(string accessToken, DeviceIdentity device,
        CancellationToken ct = default);

    /// <summary>Снимает с аккаунта устройство <paramref name="device"/>.</summary>
    Task<DeactivateResult> DeactivateDeviceAsync(string accessToken, DeviceIdentity device,
        CancellationToken ct = default);
}
