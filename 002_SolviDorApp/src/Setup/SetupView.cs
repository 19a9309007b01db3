namespace SolviDor.App.Setup;

// What the setup window shows at one moment. Views are copied and replaced, never edited in
// place once shown.
internal sealed class SetupView
{
    public string State = "ready";
    public string? InstalledVersion;
    public string? Version;
    public string? Path;
    public string? Drive;
    public bool GateInstall;
    public int Step;
    public string? StepName;
    public string? FailedStep;
    public string? Reason;
    public bool Upgrade;

    public SetupView Copy() => (SetupView)MemberwiseClone();
}
