/*
 * Immutable data shapes describing a product, a tool action with its command arguments, and a
 * named skill, each compared by value.
 */
namespace Lorrino.Services;

public sealed record GsdProduct(
    string Key,
    string Name,
    string Description,
    string Package,
    string Executable,
    string VerifiedVersion,
    string Documentation,
    bool ComingSoon = false);

public sealed record GsdToolAction(string Product, string Label, string Arguments, string Explanation);

public sealed record GsdSkill(string Name, string Description);
