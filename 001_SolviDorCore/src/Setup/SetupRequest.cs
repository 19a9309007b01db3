using System;

namespace SolviDor.Core.Setup
{
    /// <summary>Everything a setup needs to know.</summary>
    public sealed class SetupRequest
    {
        public string SourceExecutable;
        public string Version;
        public bool Silent;
        public bool Update;
        public bool AllowDowngrade;

        public string InstallFolder;
        public string ExecutableName;

        /// <summary>Empty when the beta is not to be touched.</summary>
        public string BetaTaskName;
        public string BetaDaemonScriptPath;
        public string BetaSyncRootKeyName;
        public string MigrationFolder;

        /// <summary>
        /// Seconds to wait for the new app's state report before it is counted as not started.
        /// </summary>
        public int ExpectStateSeconds = 60;
        /// <summary>
        /// Seconds to wait for a running app to quit, both before installing and during an undo.
        /// </summary>
        public int QuitSeconds = 10;

        public string DisplayName = "SolviDor";
        public string Publisher = "SolviDor";

        /// <summary>
        /// "B" writes nothing to the navigation pane; any other value is written.
        /// </summary>
        public string NavigationRoute = "B";

        /// <summary>A channel's own identity arguments.</summary>
        public string[] IdentityArguments = new string[0];
        public string[] ExtraStartArguments = new string[0];
        public DateTime InstalledOn = DateTime.Today;
    }
}
