/*
 * Reports one removal step: Gone means removed, NothingThere means nothing was present and still
 * counts as success, and Refusal marks failure with the thing and a code.
 */
namespace SolviDor.Core.Uninstall;

/// The result of removing one thing during uninstall.
public sealed class RemoveResult
{
    public bool Ok;
    public bool Removed;
    public string Thing;
    public string Code = "";

    public static RemoveResult Gone => new RemoveResult { Ok = true, Removed = true };

    public static RemoveResult NothingThere => new RemoveResult { Ok = true, Removed = false };

    public static RemoveResult Refusal(string thing, string code = "refused") =>
        new RemoveResult { Ok = false, Code = code, Thing = thing };
}
