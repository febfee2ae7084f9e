/*
 * A mutable record of facts about a project directory: its root, name and file total, lists of
 * detected languages, frameworks, integrations, top-level folders and modules, per-type file
 * counts, optional manifest and readme paths, and flags for tooling, docs and build output.
 * Strings start empty, collections start empty and optional paths start null, so a fresh instance
 * is readable before anything is filled in.
 */
using System.Collections.Generic;

namespace Lorrino.Services;

public sealed class CodebaseMap
{
    public string RootPath { get; set; } = "";
    public string ProjectName { get; set; } = "";
    public int TotalFiles { get; set; }

    public List<string> Languages { get; set; } = new();
    public List<string> Frameworks { get; set; } = new();
    public List<string> Integrations { get; set; } = new();
    public List<string> TopLevelDirs { get; set; } = new();
    public List<ModuleInfo> Modules { get; set; } = new();
    /// <summary>
    /// Keyed by file type with a count per key; starts empty.
    /// </summary>
    public Dictionary<string, int> FileTypeCounts { get; set; } = new();

    public string? PackageJsonPath { get; set; }
    public string? GoModPath { get; set; }
    public string? CsprojPath { get; set; }
    public string? CargoPath { get; set; }
    public bool HasGit { get; set; }
    public bool HasPlanning { get; set; }
    public bool HasDockerCompose { get; set; }
    public bool HasDockerfile { get; set; }
    public bool HasMakefile { get; set; }
    public bool HasGitHubActions { get; set; }
    public bool HasGitLabCi { get; set; }

    public bool HasReadme { get; set; }
    public string? ReadmePath { get; set; }
    public bool HasDocsDir { get; set; }
    public bool HasAdrs { get; set; }
    /// <summary>
    /// Set independently of HasAdrs; nothing here keeps the flag and the count consistent.
    /// </summary>
    public int AdrCount { get; set; }

    public bool HasCompiledBinaries { get; set; }
    public int BinaryCount { get; set; }
    public bool HasBuildOutput { get; set; }
}
