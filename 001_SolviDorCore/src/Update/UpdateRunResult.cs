using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SolviDor.Core.Engine;
using SolviDor.Core.Setup;
using SolviDor.Core.State;

namespace SolviDor.Core.Update {
    /// <summary>What an update pass came to.</summary>
    public sealed class UpdateRunResult
    {
        /// <summary>
        /// The code the update pass ends with.
        /// </summary>
        public int ExitCode { get; set; }

        /// <summary>The step that decided the result.</summary>
        public string Step { get; set; }
        /// <summary>
        /// Detail for Step; it is not checked against the step here.
        /// </summary>
        public string Reason { get; set; }
    }
}
