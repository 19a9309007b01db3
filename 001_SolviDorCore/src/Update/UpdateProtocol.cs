/*
 * Shared update vocabulary. It covers the results of checking a downloaded file by size, hash and
 * signature, the three results of a feed check, and the state strings used while an update runs.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace SolviDor.Core.Update;

public enum VerifyOutcome { Ok, BadSize, BadHash, BadSignature }

public enum FeedOutcome { None, Offer, Failed }

/// <summary>
/// Stage ids run from checking through downloading, installing and starting, plus four failure ids,
/// each naming the stage that failed.
/// </summary>
public static class UpdateStates
{
    public const string Checking = "checking";
    public const string None = "none";
    public const string CheckFailed = "check_failed";
    public const string Available = "available";
    public const string Downloading = "downloading";
    public const string Paused = "paused";
    public const string CheckingFile = "checking_file";
    public const string Installing = "installing";
    public const string Starting = "starting";
    public const string Updated = "updated";
    public const string FailedChecks = "failed_checks";
    public const string FailedDownload = "failed_download";
    public const string FailedStart = "failed_start";
    public const string FailedInstall = "failed_install";
}
