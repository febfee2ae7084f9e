namespace Lorrino.Services;

/// <summary>One module found while mapping a codebase (CodebaseMap.Modules).</summary>
public sealed class ModuleInfo
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string Language { get; set; } = "";
    public bool HasHandler { get; set; }
    public bool HasRepo { get; set; }
    public int FileCount { get; set; }
}
