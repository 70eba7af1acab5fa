using System;
using System.Threading;
using System.Threading.Tasks;

namespace GarroRex;

/// <summary>
/// Checks a licence key.
/// </summary>
public interface ILicenseVerifier
{
    /// <summary>
    /// The token is optional; a caller passing none gets a check that cannot be cancelled.
    /// </summary>
    Task<LicenseCheck> VerifyAsync(string key, CancellationToken cancellation = default);
}

/// <summary>
/// Where a licence is bought.
/// </summary>
public interface IPurchaseFlow
{
    Uri CheckoutUrl { get; }
}
