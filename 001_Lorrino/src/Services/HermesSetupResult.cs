/*
 * Records which setup items were created; Changed is true when either was.
 */
namespace Lorrino.Services;

internal sealed record HermesSetupResult(bool ContextCreated, bool SkillCreated)
{
    internal bool Changed => ContextCreated || SkillCreated;
}
