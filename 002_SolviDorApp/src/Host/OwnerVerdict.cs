using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

namespace SolviDor.App.Host;

/// <summary>Result of an owner check.</summary>
internal enum OwnerVerdict
{
    /// <summary>
    /// Same, Different, or Unknown when ownership could not be determined.
    /// </summary>
    Same,
    Different,
    Unknown,
}
