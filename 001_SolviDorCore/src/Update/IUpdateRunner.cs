/*
 * Runs an update from a file path the caller has already verified.
 */
using System.Threading.Channels;

namespace SolviDor.Core.Update;

public interface IUpdateRunner
{
    UpdateRunResult Run(string verifiedFilePath);
}
