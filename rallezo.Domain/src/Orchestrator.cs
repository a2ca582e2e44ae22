/*
 * No and Yes are aliases that share the values of None and Orchestrator.
 */
namespace rallezo.Domain.Entities;

public enum Orchestrator
{
    None,
    Orchestrator,
    No = None,
    Yes = Orchestrator
}
