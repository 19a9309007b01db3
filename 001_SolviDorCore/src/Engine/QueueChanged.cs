/*
 * Declares a data-free engine event whose type alone signals a queue change.
 */
namespace SolviDor.Core.Engine;

public sealed class QueueChanged : EngineEvent
{
    public QueueChanged() { }
}
