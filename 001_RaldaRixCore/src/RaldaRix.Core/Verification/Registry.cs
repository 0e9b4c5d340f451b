/*
 * These are registry check outcomes and a trust level with fixed numbers, where zero (the default)
 * means Trusted.
 */
using System.Net.Security;
using System.Security.Cryptography;

namespace RaldaRix.Core.Verification;

public enum RegistryOutcome
{
    Ok,

    Paused,

    Unreachable,

    Failing,
}

public enum TrustLevel
{
    Trusted = 0,
    Untrusted = 1,
    Invalid = 2,
}
