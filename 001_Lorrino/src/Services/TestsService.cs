/*
 * Works out a project's test command from marker files in its root, runs that command as a child
 * process while collecting both output streams, and reads pass and fail counts from the combined
 * text. Separately, it lists recent CI runs by calling the gh command-line tool and pulling fields
 * out of its JSON by string search. RunTestsAsync depends on DetectTestCommand and hands its
 * output to ParseTestCounts. GetCiRunsAsync hands each run's raw JSON to ExtractJsonField.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Lorrino.Services.Platform;

namespace Lorrino.Services;

/// <summary>
/// Service for test execution, CI status, and testing-related operations.
/// </summary>
public sealed class TestsService
{
    /// <summary>
    /// Detects the test command for a project.
    /// </summary>
    public string DetectTestCommand(string projectRoot)
    {
        // A blank or missing root yields "", which RunTestsAsync reports as no framework found.
        if (string.IsNullOrWhiteSpace(projectRoot) || !Directory.Exists(projectRoot))
            return "";

        // Only the root itself is searched, so a project or solution file in a subfolder does not
        // count.
        var hasDotnet = Directory.GetFiles(projectRoot, "*.csproj", SearchOption.TopDirectoryOnly).Length > 0 ||
                        Directory.GetFiles(projectRoot, "*.slnx", SearchOption.TopDirectoryOnly).Length > 0 ||
                        Directory.GetFiles(projectRoot, "*.sln", SearchOption.TopDirectoryOnly).Length > 0;
        var hasPackageJson = File.Exists(Path.Combine(projectRoot, "package.json"));
        var hasCargo = File.Exists(Path.Combine(projectRoot, "Cargo.toml"));
        var hasGoMod = File.Exists(Path.Combine(projectRoot, "go.mod"));
        var hasPytest = File.Exists(Path.Combine(projectRoot, "pyproject.toml")) ||
                        File.Exists(Path.Combine(projectRoot, "pytest.ini"));

        // The order sets priority: .NET, then npm, then cargo, go and pytest. For example, a root
        // holding both Cargo.toml and go.mod yields "cargo test".
        if (hasDotnet) return "dotnet test";
        if (hasPackageJson)
        {
            var pkgText = File.ReadAllText(Path.Combine(projectRoot, "package.json"));
            // This is a plain substring check, so "test" in quotes anywhere in the file counts.
            // Without it, detection falls through to the remaining markers.
            if (pkgText.Contains("\"test\"")) return "npm test";
        }
        if (hasCargo) return "cargo test";
        if (hasGoMod) return "go test ./...";
        if (hasPytest) return "pytest";
        return "";
    }

    /// <summary>
    /// Runs tests for a project and returns the result.
    /// </summary>
    public async Task<TestRunResult> RunTestsAsync(string projectRoot, Action<string>? onOutput = null)
    {
        var cmd = DetectTestCommand(projectRoot);
        var result = new TestRunResult();

        if (string.IsNullOrEmpty(cmd))
        {
            // The message names the markers that were searched; Success stays false and all counts
            // stay zero.
            result.Output = "Nebyl detekován žádný testovací framework.\nHledal jsem: .csproj/.sln, package.json, Cargo.toml, go.mod, pyproject.toml";
            return result;
        }

        var sw = Stopwatch.StartNew();
        // The command is split at its first space only, so "go test ./..." becomes file "go" and
        // arguments "test ./...".
        var parts = cmd.Split(' ', 2);
        var fileName = parts[0];
        var arguments = parts.Length > 1 ? parts[1] : "";

        var psi = new ProcessStartInfo
        {
            WorkingDirectory = projectRoot,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        ProcessLauncher.SetCommand(psi, fileName, arguments);

        var outputLines = new List<string>();

        try
        {
            using var proc = Process.Start(psi);
            if (proc is null)
            {
                result.Output = "Nepodařilo se spustit proces.";
                return result;
            }

            // Stdout and stderr handlers both append to the same list, so lines are kept in
            // arrival order across the two streams; they run on two threads, hence the lock.
            proc.OutputDataReceived += (_, e) =>
            {
                if (e.Data != null)
                {
                    lock (outputLines) outputLines.Add(e.Data);
                    onOutput?.Invoke(e.Data);
                }
            };
            proc.ErrorDataReceived += (_, e) =>
            {
                if (e.Data != null)
                {
                    lock (outputLines) outputLines.Add(e.Data);
                    onOutput?.Invoke(e.Data);
                }
            };
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();
            await proc.WaitForExitAsync();

            sw.Stop();
            // Lines are joined with "\n" whatever line ending the child process used.
            result.Output = string.Join("\n", outputLines);
            result.Duration = $"{sw.Elapsed.TotalSeconds:F1}s";
            // Success depends only on the exit code, not on the parsed counts.
            result.Success = proc.ExitCode == 0;

            ParseTestCounts(result.Output, result);
        }
        catch (Exception ex)
        {
            // Success and the counts keep their defaults. Duration is still filled in because the
            // stopwatch starts before the try.
            result.Output = "Chyba při spouštění: " + ex.Message;
            result.Duration = $"{sw.Elapsed.TotalSeconds:F1}s";
        }

        return result;
    }

    /// <summary>
    /// Gets recent CI workflow runs for the project.
    /// </summary>
    public async Task<List<CiRun>> GetCiRunsAsync(string projectRoot)
    {
        var runs = new List<CiRun>();
        var gitDir = Path.Combine(projectRoot, ".git");
        // Only a .git directory qualifies; without one, the method returns an empty list and never
        // calls gh.
        if (!Directory.Exists(gitDir))
            return runs;

        try
        {
            var psi = new ProcessStartInfo
            {
                WorkingDirectory = projectRoot,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // gh prints one JSON array of up to 10 runs with exactly these seven fields.
            ProcessLauncher.SetCommand(psi, "gh", "run list --limit 10 --json name,status,conclusion,headBranch,headSha,url,createdAt");
            using var proc = Process.Start(psi);
            if (proc is null)
                return runs;

            // Stdout is drained before waiting for exit, so the child cannot stall on a full
            // output pipe.
            var stdout = await proc.StandardOutput.ReadToEndAsync();
            await proc.WaitForExitAsync();

            if (proc.ExitCode == 0 && !string.IsNullOrWhiteSpace(stdout))
            {
                using var doc = JsonDocument.Parse(stdout);
                // Each array element is turned back into raw text and searched as a string instead
                // of being read through JsonElement properties.
                foreach (var line in doc.RootElement.EnumerateArray().Select(e => e.GetRawText()))
                {
                    var name = ExtractJsonField(line, "\"name\":");
                    var status = ExtractJsonField(line, "\"status\":");
                    var conclusion = ExtractJsonField(line, "\"conclusion\":");
                    var branch = ExtractJsonField(line, "\"headBranch\":");
                    var url = ExtractJsonField(line, "\"url\":");
                    var sha = ExtractJsonField(line, "\"headSha\":");
                    var ago = ExtractJsonField(line, "\"createdAt\":");

                    // A run without a name is skipped.
                    if (!string.IsNullOrEmpty(name))
                    {
                        // A conclusion of success, failure or cancelled wins. Otherwise the
                        // lowercased status is used, e.g. a run still in progress shows its status
                        // text.
                        var conclusionStatus = conclusion?.ToLower() switch
                        {
                            "success" => "success",
                            "failure" => "failure",
                            "cancelled" => "cancelled",
                            _ => status?.ToLower() ?? "unknown",
                        };

                        // The Sha is cut to 7 characters, e.g. a 40-character hash keeps its first
                        // 7. AgoText holds the raw createdAt text.
                        runs.Add(new CiRun
                        {
                            Name = name,
                            Status = conclusionStatus,
                            Branch = branch ?? "",
                            Sha = (sha ?? "").Length > 7 ? (sha ?? "")[..7] : (sha ?? ""),
                            Url = url ?? "",
                            AgoText = ago ?? "",
                        });
                    }
                }
            }
        }
        catch
        {
            // gh CLI may not be available
        }

        return runs;
    }

    /// <summary>
    /// Parses test counts from output.
    /// </summary>
    private static void ParseTestCounts(string output, TestRunResult result)
    {
        // Match patterns like "Passed: 42" and "Failed: 3"
        var passMatch = Regex.Match(output, @"Passed:\s*(\d+)");
        // Only the first match of each pattern is read, so with several "Passed:" lines only the
        // first one counts.
        var failMatch = Regex.Match(output, @"Failed:\s*(\d+)");

        if (passMatch.Success) result.Passed = int.Parse(passMatch.Groups[1].Value);
        if (failMatch.Success) result.Failed = int.Parse(failMatch.Groups[1].Value);

        // Total is just Passed plus Failed, so skipped tests are left out.
        result.Total = result.Passed + result.Failed;
    }

    /// <summary>
    /// Extracts a simple JSON field value from a line containing JSON.
    /// </summary>
    private static string? ExtractJsonField(string line, string fieldName)
    {
        // The search finds the first occurrence ignoring case. It then skips spaces, quotes and
        // colons, and reads until a quote, comma or closing brace.
        var idx = line.IndexOf(fieldName, StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return null;
        var start = idx + fieldName.Length;
        while (start < line.Length && (line[start] == ' ' || line[start] == '"' || line[start] == ':'))
            start++;
        var end = start;
        while (end < line.Length && line[end] != '"' && line[end] != ',' && line[end] != '}')
            end++;
        // For example, "status":"completed", gives "completed", a JSON null gives "null", and an
        // empty string gives "".
        return line[start..end].Trim();
    }

    /// <summary>
    /// Represents a test suite result.
    /// </summary>
    public sealed class TestSuite
    {
        public string Name { get; set; } = string.Empty;
        public string Duration { get; set; } = string.Empty;
        public int Passed { get; set; }
        public int Failed { get; set; }
        public bool IsRunning { get; set; }
    }

    /// <summary>
    /// Result of a test run.
    /// </summary>
    public sealed class TestRunResult
    {
        /// <summary>
        /// Total is set by ParseTestCounts and stays 0 when the process never ran.
        /// </summary>
        public int Total { get; set; }
        public int Passed { get; set; }
        public int Failed { get; set; }
        public bool Success { get; set; }
        /// <summary>
        /// Seconds to one decimal place, such as "12.3s".
        /// </summary>
        public string Duration { get; set; } = string.Empty;
        public string Output { get; set; } = string.Empty;
    }

    /// <summary>
    /// Represents a CI workflow run.
    /// </summary>
    public sealed class CiRun
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Either a lowercased conclusion or a lowercased status, as chosen in GetCiRunsAsync.
        /// </summary>
        public string Status { get; set; } = string.Empty;
        public string Branch { get; set; } = string.Empty;
        public string Sha { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
        /// <summary>
        /// The unformatted createdAt value, not a relative time.
        /// </summary>
        public string AgoText { get; set; } = string.Empty;
    }
}
