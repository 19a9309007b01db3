/*
 * Logging sink that takes plain message strings at three levels.
 */
namespace SolviDor.Core;

public interface ILog
{
    void Info(string message);
    void Warn(string message);
    void Error(string message);
}
