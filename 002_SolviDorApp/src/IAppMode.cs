/*
 * Contract for a launch mode, run with arguments and identity, returning an exit code.
 */
namespace SolviDor.App;

public interface IAppMode
{
    int Run(string[] args, AppIdentity identity);
}
