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
    Accredited = 0,
    NotAccredited = 1,
    Invalid = 2,
}
