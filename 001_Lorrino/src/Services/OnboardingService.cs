/*
 * Scans a project folder in four steps and writes Markdown reports under its .planning folder.
 * MapCodebaseAsync walks the tree once and fills a CodebaseMap from file extensions, manifest
 * contents and known folder names, then writes codebase/MAP.md. OnboardProjectAsync and
 * HealthCheckAsync take that map as input, so mapping has to run before them. IngestDocsAsync
 * gathers documentation paths into a DocIngestResult, and HealthCheckAsync sorts its findings into
 * four severity lists of a HealthReport. RunAllAsync runs the steps in that order and then writes
 * SUMMARY.md, reporting progress through OutputReceived, StepCompleted with a zero-based step
 * index, and AllCompleted at the end.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Lorrino.Services;

public sealed class OnboardingService
{
    /// <summary>
    /// Raised with each progress line from Log. With no subscribers the messages are dropped.
    /// Handlers run on whichever thread calls Log, and that includes thread-pool threads inside the
    /// Task.Run bodies.
    /// </summary>
    public event Action<string>? OutputReceived;
    /// <summary>
    /// Raised once per step, after that step's files are written. It carries a zero-based index (0
    /// mapping, 1 onboarding, 2 docs ingest, 3 health check) and a short summary text.
    /// </summary>
    public event Action<int, string>? StepCompleted;
    /// <summary>
    /// Raised only by RunAllAsync, after SUMMARY.md is written. Calling the four steps one by one
    /// never raises it.
    /// </summary>
    public event Action<OnboardingReport>? AllCompleted;

    /// <summary>
    /// The null-conditional invoke turns logging into a no-op when nobody is subscribed.
    /// </summary>
    private void Log(string msg) => OutputReceived?.Invoke(msg);

    #region Step 1: Codebase Mapping

    /// <summary>
    /// Runs every detector on the thread pool, then writes .planning/codebase/MAP.md and overwrites
    /// any earlier map. The token is checked by Task.Run before the work starts and by the file
    /// write. The detectors themselves never see it, so a cancel requested mid-scan takes effect
    /// only at the write.
    /// </summary>
    public async Task<CodebaseMap> MapCodebaseAsync(string projectPath, CancellationToken ct = default)
    {
        Log("Krok 1/4: Mapování codebase...");

        // Created outside the lambda so the filled map can still be used after the await.
        var map = new CodebaseMap();
        await Task.Run(() =>
        {
            map.RootPath = projectPath;
            // Trailing separators are trimmed first. A path such as C:\work\shop\ therefore yields
            // shop rather than an empty name.
            map.ProjectName = Path.GetFileName(projectPath.TrimEnd('\\', '/'));

            // Materialised once because the lazy iterator would walk the disk again for every
            // detector that enumerates it.
            var files = EnumerateProjectFiles(projectPath).ToList();
            map.TotalFiles = files.Count;

            // Language and framework detection see only the enumerated files. Structure, modules,
            // docs and artifacts probe fixed paths under the root directly, so they also see
            // folders the walk prunes, such as server/bin.
            DetectLanguages(files, map);
            DetectFrameworks(files, map, projectPath);
            DetectProjectStructure(projectPath, map);
            DetectModules(projectPath, map);
            DetectIntegrations(files, map);
            DetectDocumentation(projectPath, map);
            DetectBuildArtifacts(projectPath, map);

            Log($"  Jazyk: {string.Join(", ", map.Languages)}");
            Log($"  Framework: {string.Join(", ", map.Frameworks)}");
            Log($"  Souborů: {map.TotalFiles}");
            Log($"  Modulů: {map.Modules.Count}");
        }, ct);

        // Created after the scan, so the .planning folder does not appear in this run's
        // enumeration. Later runs prune it through the ignore list.
        var planningDir = Path.Combine(projectPath, ".planning", "codebase");
        Directory.CreateDirectory(planningDir);
        var mapPath = Path.Combine(planningDir, "MAP.md");
        await File.WriteAllTextAsync(mapPath, BuildMapMarkdown(map), ct);
        Log($"  Zapsáno: {mapPath}");

        // Both counts come from the finished map, e.g. "3 jazyků, 12 modulů" for three languages
        // and twelve modules.
        StepCompleted?.Invoke(0, $"Zmapováno: {map.Languages.Count} jazyků, {map.Modules.Count} modulů");
        return map;
    }

    /// <summary>
    /// Depth-first walk that uses an explicit stack instead of recursion and yields files lazily. A
    /// folder that cannot be listed is skipped instead of ending the walk. Order is not
    /// alphabetical: subfolders are pushed in listing order and popped last-first.
    /// </summary>
    private static IEnumerable<FileInfo> EnumerateProjectFiles(string root)
    {
        // Folder names pruned anywhere below the root. The comparison ignores case, so Build and
        // BUILD are pruned too. A pruned folder's whole subtree is skipped, because its children
        // are never pushed.
        var ignoreDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "node_modules", ".git", "vendor", "__pycache__", "bin", "obj", "dist", "dist-electron",
            "release", ".vs", ".idea", ".vscode", "target", "build", ".next", ".nuxt",
            ".cache", "coverage", ".pytest_cache", ".mypy_cache", "packages", ".planning",
            "storage"
        };

        var dirInfo = new DirectoryInfo(root);
        var stack = new Stack<DirectoryInfo>();
        stack.Push(dirInfo);

        while (stack.Count > 0)
        {
            var current = stack.Pop();
            // The root folder itself is scanned whatever its name, e.g. a project called "build".
            if (current != dirInfo && ignoreDirs.Contains(current.Name)) continue;

            DirectoryInfo[] subDirs;
            // If listing subfolders fails, this folder's own files are skipped as well, since
            // continue leaves the iteration before GetFiles runs.
            try { subDirs = current.GetDirectories(); }
            catch (UnauthorizedAccessException) { continue; }
            catch (DirectoryNotFoundException) { continue; }
            foreach (var sub in subDirs) stack.Push(sub);

            FileInfo[] files;
            // Subfolders are already on the stack when this fails, so an unreadable file list
            // still lets the walk go deeper.
            try { files = current.GetFiles(); }
            catch (UnauthorizedAccessException) { continue; }
            catch (DirectoryNotFoundException) { continue; }
            foreach (var file in files)
            {
                // The limit is 10,000,000 bytes, not 10 MiB: a file of exactly 10,000,000 bytes is
                // excluded. Such files are left out of TotalFiles and out of every detector that
                // uses the list.
                if (file.Length >= 10_000_000) continue; // 10MB limit
                yield return file;
            }
        }
    }

    /// <summary>
    /// Counts files per lowercase extension, then folds the known extensions into per-language
    /// totals, so .ts and .tsx both add to TypeScript. Languages are ordered by total file count,
    /// highest first. Files without an extension are ignored.
    /// </summary>
    private static void DetectLanguages(List<FileInfo> files, CodebaseMap map)
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in files)
        {
            var ext = f.Extension.ToLowerInvariant();
            if (string.IsNullOrEmpty(ext)) continue;
            if (!counts.ContainsKey(ext)) counts[ext] = 0;
            counts[ext]++;
        }

        // Map extensions to language names
        var langMap = new Dictionary<string, string>
        {
            [".cs"] = "C#",
            [".ts"] = "TypeScript", [".tsx"] = "TypeScript",
            [".js"] = "JavaScript", [".jsx"] = "JavaScript",
            [".go"] = "Go",
            [".py"] = "Python",
            [".rs"] = "Rust",
            [".java"] = "Java", [".kt"] = "Kotlin",
            [".swift"] = "Swift",
            [".rb"] = "Ruby",
            [".php"] = "PHP",
            [".cpp"] = "C++", [".c"] = "C", [".h"] = "C/C++",
            [".xaml"] = "XAML", [".vue"] = "Vue", [".svelte"] = "Svelte",
            [".dart"] = "Dart",
            [".scala"] = "Scala",
            [".lua"] = "Lua",
            [".sh"] = "Shell", [".ps1"] = "PowerShell",
        };

        // Example: 30 .ts, 12 .tsx and 20 .go files give TypeScript 42 and Go 20, so Languages
        // becomes TypeScript, Go.
        var languages = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var (ext, count) in counts)
        {
            if (langMap.TryGetValue(ext, out var lang))
            {
                if (!languages.ContainsKey(lang)) languages[lang] = 0;
                languages[lang] += count;
            }
        }

        map.Languages = languages.OrderByDescending(x => x.Value).Select(x => x.Key).ToList();
        // Keeps the 15 most frequent extensions. Extensions with no language mapping, such as
        // .json or .md, still count here.
        map.FileTypeCounts = counts.OrderByDescending(x => x.Value).Take(15).ToDictionary(x => x.Key, x => x.Value);
    }

    /// <summary>
    /// Builds the framework list from keyword checks on the first manifest of each kind found in
    /// walk order. Which manifest wins depends on that order, not on folder depth. The
    /// case-insensitive set stores a label once even when several manifests report it.
    /// </summary>
    private static void DetectFrameworks(List<FileInfo> files, CodebaseMap map, string root)
    {
        var detected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // package.json analysis — prefer a nested one, fallback to any
        var packageJson = files.FirstOrDefault(f => f.Name == "package.json" && f.DirectoryName != root)
            ?? files.FirstOrDefault(f => f.Name == "package.json");
        // A file counts as nested only when its folder path differs from the root string. So
        // client/package.json wins over the root one, and among several nested ones the first in
        // walk order is used.
        if (packageJson != null)
        {
            map.PackageJsonPath = packageJson.FullName;
            try
            {
                var content = File.ReadAllText(packageJson.FullName);
                // Names are matched with their surrounding quotes anywhere in the text, whether
                // they sit in dependencies, devDependencies or another field. Because the closing
                // quote must follow directly, "react-router" does not trigger React.
                if (content.Contains("\"react\"", StringComparison.OrdinalIgnoreCase)) detected.Add("React");
                if (content.Contains("\"vue\"", StringComparison.OrdinalIgnoreCase)) detected.Add("Vue");
                if (content.Contains("\"svelte\"", StringComparison.OrdinalIgnoreCase)) detected.Add("Svelte");
                if (content.Contains("\"angular\"", StringComparison.OrdinalIgnoreCase)) detected.Add("Angular");
                if (content.Contains("\"electron\"", StringComparison.OrdinalIgnoreCase)) detected.Add("Electron");
                if (content.Contains("\"express\"", StringComparison.OrdinalIgnoreCase)) detected.Add("Express");
                if (content.Contains("\"fastify\"", StringComparison.OrdinalIgnoreCase)) detected.Add("Fastify");
                if (content.Contains("\"next\"", StringComparison.OrdinalIgnoreCase)) detected.Add("Next.js");
                if (content.Contains("\"nuxt\"", StringComparison.OrdinalIgnoreCase)) detected.Add("Nuxt");
                if (content.Contains("\"vite\"", StringComparison.OrdinalIgnoreCase)) detected.Add("Vite");
                if (content.Contains("\"tailwindcss\"", StringComparison.OrdinalIgnoreCase)) detected.Add("Tailwind CSS");
                // The older redux package and @reduxjs/toolkit map to the same label.
                if (content.Contains("\"redux\"", StringComparison.OrdinalIgnoreCase) || content.Contains("\"@reduxjs/toolkit\"", StringComparison.OrdinalIgnoreCase)) detected.Add("Redux Toolkit");
                if (content.Contains("\"@tanstack/react-query\"", StringComparison.OrdinalIgnoreCase)) detected.Add("TanStack Query");
                if (content.Contains("\"zustand\"", StringComparison.OrdinalIgnoreCase)) detected.Add("Zustand");
                if (content.Contains("\"react-router\"", StringComparison.OrdinalIgnoreCase)) detected.Add("React Router");
                if (content.Contains("\"react-hook-form\"", StringComparison.OrdinalIgnoreCase)) detected.Add("React Hook Form");
                if (content.Contains("\"recharts\"", StringComparison.OrdinalIgnoreCase)) detected.Add("Recharts");
                if (content.Contains("\"react-pdf\"", StringComparison.OrdinalIgnoreCase)) detected.Add("react-pdf");
                if (content.Contains("\"lucide-react\"", StringComparison.OrdinalIgnoreCase)) detected.Add("lucide-react");
                if (content.Contains("\"zod\"", StringComparison.OrdinalIgnoreCase)) detected.Add("Zod");
                if (content.Contains("\"ky\"", StringComparison.OrdinalIgnoreCase)) detected.Add("ky");
                if (content.Contains("\"axios\"", StringComparison.OrdinalIgnoreCase)) detected.Add("Axios");
                if (content.Contains("\"date-fns\"", StringComparison.OrdinalIgnoreCase)) detected.Add("date-fns");
                if (content.Contains("\"clsx\"", StringComparison.OrdinalIgnoreCase)) detected.Add("clsx");
                if (content.Contains("\"electron-builder\"", StringComparison.OrdinalIgnoreCase)) detected.Add("electron-builder");
                if (content.Contains("\"typescript\"", StringComparison.OrdinalIgnoreCase)) detected.Add("TypeScript");
                if (content.Contains("\"vite-plugin-electron\"", StringComparison.OrdinalIgnoreCase)) detected.Add("vite-plugin-electron");
            }
            catch
            {
                // Ignore unreadable package.json
            }
        }

        // go.mod analysis
        var goMod = files.FirstOrDefault(f => f.Name == "go.mod");
        if (goMod != null)
        {
            // The path is stored before the read is attempted. CheckOutdatedDeps later relies only
            // on this path being set.
            map.GoModPath = goMod.FullName;
            try
            {
                var content = File.ReadAllText(goMod.FullName);
                // Go is added only after the read succeeds. If the read fails, the path stays set
                // but no Go entry is added.
                detected.Add("Go");
                if (content.Contains("chi/v5", StringComparison.OrdinalIgnoreCase)) detected.Add("Chi");
                if (content.Contains("gin-gonic", StringComparison.OrdinalIgnoreCase)) detected.Add("Gin");
                if (content.Contains("echo", StringComparison.OrdinalIgnoreCase)) detected.Add("Echo");
                if (content.Contains("fiber", StringComparison.OrdinalIgnoreCase)) detected.Add("Fiber");
                if (content.Contains("pgx", StringComparison.OrdinalIgnoreCase)) detected.Add("pgx");
                if (content.Contains("gorm", StringComparison.OrdinalIgnoreCase)) detected.Add("GORM");
                if (content.Contains("golang-jwt", StringComparison.OrdinalIgnoreCase)) detected.Add("golang-jwt");
                if (content.Contains("golang-migrate", StringComparison.OrdinalIgnoreCase)) detected.Add("golang-migrate");
                if (content.Contains("godotenv", StringComparison.OrdinalIgnoreCase)) detected.Add("godotenv");
                if (content.Contains("gopdf", StringComparison.OrdinalIgnoreCase)) detected.Add("gopdf");
                if (content.Contains("validator/v10", StringComparison.OrdinalIgnoreCase)) detected.Add("go-playground/validator");
                if (content.Contains("uuid", StringComparison.OrdinalIgnoreCase)) detected.Add("google/uuid");
            }
            catch
            {
                // Ignore unreadable go.mod
            }
        }

        // .csproj analysis
        var csproj = files.FirstOrDefault(f => f.Extension == ".csproj");
        // Only the first .csproj in walk order is read. .NET is added before the read, so it stays
        // even when reading fails.
        if (csproj != null)
        {
            map.CsprojPath = csproj.FullName;
            detected.Add(".NET");
            try
            {
                var content = File.ReadAllText(csproj.FullName);
                if (content.Contains("WPF", StringComparison.OrdinalIgnoreCase)) detected.Add("WPF");
                if (content.Contains("Avalonia", StringComparison.OrdinalIgnoreCase)) detected.Add("Avalonia");
                if (content.Contains("MAUI", StringComparison.OrdinalIgnoreCase)) detected.Add("MAUI");
                if (content.Contains("ASP.NET", StringComparison.OrdinalIgnoreCase)) detected.Add("ASP.NET");
                if (content.Contains("Velopack", StringComparison.OrdinalIgnoreCase)) detected.Add("Velopack");
            }
            catch
            {
                // Ignore unreadable .csproj
            }
        }

        // Python requirements
        var requirements = files.FirstOrDefault(f => f.Name == "requirements.txt");
        var pyProject = files.FirstOrDefault(f => f.Name == "pyproject.toml");
        if (requirements != null || pyProject != null)
        {
            detected.Add("Python");
            // When both files exist, pyproject.toml is read in preference to requirements.txt, and
            // only that one file is scanned for keywords.
            var py = pyProject ?? requirements;
            // The enclosing condition already guarantees that py is non-null. This test only
            // serves nullable flow analysis.
            if (py != null)
            {
                try
                {
                    var content = File.ReadAllText(py.FullName);
                    if (content.Contains("django", StringComparison.OrdinalIgnoreCase)) detected.Add("Django");
                    if (content.Contains("fastapi", StringComparison.OrdinalIgnoreCase)) detected.Add("FastAPI");
                    if (content.Contains("flask", StringComparison.OrdinalIgnoreCase)) detected.Add("Flask");
                    if (content.Contains("sqlalchemy", StringComparison.OrdinalIgnoreCase)) detected.Add("SQLAlchemy");
                    if (content.Contains("pytest", StringComparison.OrdinalIgnoreCase)) detected.Add("pytest");
                }
                catch
                {
                    // Ignore malformed pyproject/requirements
                }
            }
        }

        // Rust Cargo.toml
        var cargo = files.FirstOrDefault(f => f.Name == "Cargo.toml");
        // Cargo.toml is only recorded. Its contents are never scanned.
        if (cargo != null)
        {
            detected.Add("Rust");
            map.CargoPath = cargo.FullName;
        }

        // Kotlin/Java pom or build.gradle
        var pom = files.FirstOrDefault(f => f.Name == "pom.xml");
        var gradle = files.FirstOrDefault(f => f.Name == "build.gradle" || f.Name == "build.gradle.kts");
        if (pom != null || gradle != null)
        {
            detected.Add("Java/JVM");
            // Spring is looked for only in pom.xml. A Gradle-only project gets Java/JVM without
            // any further checks.
            if (pom != null && File.ReadAllText(pom.FullName).Contains("spring", StringComparison.OrdinalIgnoreCase))
                detected.Add("Spring");
        }

        map.Frameworks = detected.ToList();
    }

    /// <summary>
    /// Probes fixed names directly under the root only, so nested folders such as src/tests are not
    /// found. TopLevelDirs keeps the order of commonDirs, not the order on disk.
    /// </summary>
    private static void DetectProjectStructure(string root, CodebaseMap map)
    {
        // Detect common top-level dirs
        var commonDirs = new[] { "src", "server", "client", "backend", "frontend", "api", "cmd", "internal", "pkg", "lib", "app", "test", "tests", "spec", "docs", "scripts", "config", "public", "static", "assets", "electron", "mobile", "web", "desktop", "core", "modules", "services", "components", "pages", "views", "controllers", "models", "entities", "repositories", "stores" };
        foreach (var d in commonDirs)
        {
            if (Directory.Exists(Path.Combine(root, d)))
                map.TopLevelDirs.Add(d);
        }

        // Detect docker/docker-compose
        if (File.Exists(Path.Combine(root, "docker-compose.yml")) || File.Exists(Path.Combine(root, "docker-compose.yaml")))
            map.HasDockerCompose = true;
        if (File.Exists(Path.Combine(root, "Dockerfile")))
            map.HasDockerfile = true;

        // Detect git
        map.HasGit = Directory.Exists(Path.Combine(root, ".git"));

        // Detect planning
        map.HasPlanning = Directory.Exists(Path.Combine(root, ".planning"));

        // Detect Makefile
        if (File.Exists(Path.Combine(root, "Makefile")))
            map.HasMakefile = true;

        // Detect GitHub Actions
        map.HasGitHubActions = Directory.Exists(Path.Combine(root, ".github", "workflows"));

        // Detect GitLab CI
        map.HasGitLabCi = File.Exists(Path.Combine(root, ".gitlab-ci.yml"));
    }

    /// <summary>
    /// Recognises three fixed layouts and adds one ModuleInfo per entry. Layouts combine, so a
    /// repository with server modules and client pages lists both. Only Go modules count files
    /// recursively and record whether handler.go and repo.go are present. Page and view entries
    /// count as one file each and never descend into subfolders.
    /// </summary>
    private static void DetectModules(string root, CodebaseMap map)
    {
        // Go server modules (server/internal/modules/)
        var modulesDir = Path.Combine(root, "server", "internal", "modules");
        if (Directory.Exists(modulesDir))
        {
            // Each immediate subfolder of modules counts as a module, even one without .go files,
            // which gets FileCount 0.
            foreach (var modDir in Directory.GetDirectories(modulesDir))
            {
                var name = Path.GetFileName(modDir);
                var handlerPath = Path.Combine(modDir, "handler.go");
                var repoPath = Path.Combine(modDir, "repo.go");
                // Path is made relative by removing the root text and any leading separator.
                // Example: root C:\p and module C:\p\server\internal\modules\auth give
                // server\internal\modules\auth.
                map.Modules.Add(new ModuleInfo
                {
                    Name = name,
                    Path = modDir.Replace(root, "").TrimStart('\\', '/'),
                    Language = "Go",
                    HasHandler = File.Exists(handlerPath),
                    HasRepo = File.Exists(repoPath),
                    FileCount = Directory.GetFiles(modDir, "*.go", SearchOption.AllDirectories).Length,
                });
            }
        }

        // React pages/components (client/src/pages/)
        var pagesDir = Path.Combine(root, "client", "src", "pages");
        if (Directory.Exists(pagesDir))
        {
            // Only .tsx files directly in pages are taken, and each one becomes its own module
            // named after the file.
            foreach (var file in Directory.GetFiles(pagesDir, "*.tsx"))
            {
                var name = Path.GetFileNameWithoutExtension(file);
                map.Modules.Add(new ModuleInfo
                {
                    Name = name,
                    Path = file.Replace(root, "").TrimStart('\\', '/'),
                    Language = "TypeScript",
                    FileCount = 1,
                });
            }
        }

        // XAML Views
        var viewsDir = Path.Combine(root, "Views");
        if (Directory.Exists(viewsDir))
        {
            foreach (var file in Directory.GetFiles(viewsDir, "*.xaml"))
            {
                var name = Path.GetFileNameWithoutExtension(file);
                map.Modules.Add(new ModuleInfo
                {
                    Name = name,
                    Path = file.Replace(root, "").TrimStart('\\', '/'),
                    Language = "XAML",
                    FileCount = 1,
                });
            }
        }
    }

    /// <summary>
    /// Reads at most 200 source and manifest files, chosen in walk order, into one string and
    /// searches it for keywords. Files past the first 200 matches are never read, so results depend
    /// on walk order.
    /// </summary>
    private static void DetectIntegrations(List<FileInfo> files, CodebaseMap map)
    {
        // Read some files to detect integration keywords in their content
        var sb = new StringBuilder();
        // This extension test is exact and case-sensitive, so Main.CS is not read, whereas
        // DetectLanguages lowercases extensions before counting.
        foreach (var f in files.Where(x => x.Extension is ".go" or ".ts" or ".cs" or ".py" or ".tsx" or ".mod" or ".json" or ".toml").Take(200))
        {
            try
            {
                var content = File.ReadAllText(f.FullName);
                sb.AppendLine(content);
            }
            catch
            {
                // Skip unreadable files
            }
        }
        // Each file ends with a line break in the buffer, so a keyword cannot be formed across the
        // end of one file and the start of the next.
        var allContent = sb.ToString();

        // Each integration is a case-insensitive substring match over the combined text; ARES and
        // VIES must stand as whole words (not "declares", "movies"). Each is added at most once.
        if (Regex.IsMatch(allContent, @"\bares\b", RegexOptions.IgnoreCase)) map.Integrations.Add("ARES");
        if (Regex.IsMatch(allContent, @"\bvies\b", RegexOptions.IgnoreCase)) map.Integrations.Add("VIES");
        if (allContent.Contains("gemini", StringComparison.OrdinalIgnoreCase)) map.Integrations.Add("Gemini AI");
        if (allContent.Contains("moneta", StringComparison.OrdinalIgnoreCase)) map.Integrations.Add("Moneta bank");
        if (allContent.Contains("smtp", StringComparison.OrdinalIgnoreCase) || allContent.Contains("mailer", StringComparison.OrdinalIgnoreCase)) map.Integrations.Add("SMTP");
        if (allContent.Contains("isdoc", StringComparison.OrdinalIgnoreCase)) map.Integrations.Add("ISDOC");
        // The bare pdf test adds this entry whenever any read file mentions pdf at all, whether or
        // not gopdf is present.
        if (allContent.Contains("gopdf", StringComparison.OrdinalIgnoreCase) || allContent.Contains("pdf", StringComparison.OrdinalIgnoreCase)) map.Integrations.Add("PDF generování");
        if (allContent.Contains("qrcode", StringComparison.OrdinalIgnoreCase) || allContent.Contains("spayd", StringComparison.OrdinalIgnoreCase)) map.Integrations.Add("QR platby");
        if (allContent.Contains("postgres", StringComparison.OrdinalIgnoreCase) || allContent.Contains("pgx", StringComparison.OrdinalIgnoreCase)) map.Integrations.Add("PostgreSQL");
        if (allContent.Contains("redis", StringComparison.OrdinalIgnoreCase)) map.Integrations.Add("Redis");
        if (allContent.Contains("mongodb", StringComparison.OrdinalIgnoreCase) || allContent.Contains("mongo", StringComparison.OrdinalIgnoreCase)) map.Integrations.Add("MongoDB");
        if (allContent.Contains("stripe", StringComparison.OrdinalIgnoreCase)) map.Integrations.Add("Stripe");
        if (allContent.Contains("openai", StringComparison.OrdinalIgnoreCase)) map.Integrations.Add("OpenAI");
        if (allContent.Contains("jwt", StringComparison.OrdinalIgnoreCase)) map.Integrations.Add("JWT auth");
        if (allContent.Contains("totp", StringComparison.OrdinalIgnoreCase) || allContent.Contains("2fa", StringComparison.OrdinalIgnoreCase)) map.Integrations.Add("2FA TOTP");
    }

    /// <summary>
    /// Checks README.md, README.txt and then README, only at the root, and stores the first one
    /// that exists. ADRs come from the first existing folder among docs/adr, adr and
    /// docs/decisions, counting .md files in all of its subfolders.
    /// </summary>
    private static void DetectDocumentation(string root, CodebaseMap map)
    {
        var readme = FindFile(root, "README.md") ?? FindFile(root, "README.txt") ?? FindFile(root, "README");
        if (readme != null)
        {
            map.HasReadme = true;
            map.ReadmePath = readme;
        }

        var docsDir = Path.Combine(root, "docs");
        if (Directory.Exists(docsDir))
            map.HasDocsDir = true;

        var adrDir = Path.Combine(root, "docs", "adr");
        // Example: if docs/adr is missing but adr exists, this line picks adr, and the next
        // fallback is skipped because that folder now exists.
        if (!Directory.Exists(adrDir)) adrDir = Path.Combine(root, "adr");
        if (!Directory.Exists(adrDir)) adrDir = Path.Combine(root, "docs", "decisions");
        if (Directory.Exists(adrDir))
        {
            map.HasAdrs = true;
            map.AdrCount = Directory.GetFiles(adrDir, "*.md", SearchOption.AllDirectories).Length;
        }
    }

    /// <summary>
    /// Sets the binary flag and count from server/bin only, summing *.exe files and files whose
    /// names contain linux. The dist check only looks at whether the folders exist.
    /// </summary>
    private static void DetectBuildArtifacts(string root, CodebaseMap map)
    {
        var serverBin = Path.Combine(root, "server", "bin");
        if (Directory.Exists(serverBin))
        {
            map.HasCompiledBinaries = true;
            map.BinaryCount = Directory.GetFiles(serverBin, "*.exe").Length +
                              Directory.GetFiles(serverBin, "*linux*").Length;
        }

        var clientDist = Path.Combine(root, "client", "dist");
        var rootDist = Path.Combine(root, "dist");
        // Either client/dist or dist at the root sets the flag. Neither folder's contents is
        // examined.
        if (Directory.Exists(clientDist) || Directory.Exists(rootDist))
            map.HasBuildOutput = true;
    }

    #endregion

    #region Step 2: Onboarding

    /// <summary>
    /// Writes PROJECT.md, ROADMAP.md and STATE.md into .planning only when each one is absent, so
    /// rerunning onboarding never overwrites edited planning files. The map serves only to fill the
    /// templates.
    /// </summary>
    public async Task OnboardProjectAsync(string projectPath, CodebaseMap map, CancellationToken ct = default)
    {
        Log("Krok 2/4: Onboarding projektu...");

        var planningDir = Path.Combine(projectPath, ".planning");
        Directory.CreateDirectory(planningDir);

        await WritePlanningFileIfMissingAsync(planningDir, "PROJECT.md", BuildProjectMarkdown(map), ct);
        await WritePlanningFileIfMissingAsync(planningDir, "ROADMAP.md", BuildRoadmapMarkdown(map), ct);
        await WritePlanningFileIfMissingAsync(planningDir, "STATE.md", BuildStateMarkdown(map), ct);

        StepCompleted?.Invoke(1, "Plánovací dokumenty doplněny; existující obsah zachován");
    }

    /// <summary>
    /// Writes to a uniquely named temporary file in the same folder, then moves it into place
    /// without overwrite. Readers never see a half-written file, and a file someone else created in
    /// the meantime is kept. The temporary name looks like .STATE.md.&lt;32 hex digits&gt;.tmp.
    /// </summary>
    private async Task WritePlanningFileIfMissingAsync(
        string directory,
        string name,
        string content,
        CancellationToken ct)
    {
        var path = Path.Combine(directory, name);
        // This early check only avoids building the temporary file. The move below still guards
        // against the file appearing after this point.
        if (File.Exists(path)) { Log("  Zachováno: " + name + " (již existuje)"); return; }
        var temporary = Path.Combine(directory, "." + name + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // Written as UTF-8 without a byte-order mark.
            await File.WriteAllTextAsync(temporary, content, new UTF8Encoding(false), ct);
            // Checked again so that a cancel arriving during the write does not publish the file.
            // The finally block then removes the temporary copy.
            ct.ThrowIfCancellationRequested();
            // File.Move(overwrite: false) atomically rejects a concurrently created destination.
            File.Move(temporary, path, false);
            Log("  Vytvořeno: " + name);
        }
        catch (IOException) when (File.Exists(path))
        {
            // Reached only when the move failed and the destination now exists, meaning it was
            // created after the early check. Any other IOException propagates after the temporary
            // file is deleted.
            Log("  Zachováno: " + name + " (vznikl během onboardingu)");
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    #endregion

    #region Step 3: Docs Ingest

    /// <summary>
    /// Collects documentation paths and the README text. DOCS.md is written only when something was
    /// found, and then it overwrites any earlier one. Unlike step 1, the README lookup has no
    /// fallback to an extensionless README.
    /// </summary>
    public async Task<DocIngestResult> IngestDocsAsync(string projectPath, CancellationToken ct = default)
    {
        Log("Krok 3/4: Ingest existující dokumentace...");

        var result = new DocIngestResult();
        await Task.Run(() =>
        {
            var readme = FindFile(projectPath, "README.md") ?? FindFile(projectPath, "README.txt");
            if (readme != null)
            {
                result.ReadmePath = readme;
                // The whole README text is loaded into memory and kept in the result.
                result.ReadmeContent = File.ReadAllText(readme);
                Log($"  Nalezen README: {readme}");
            }
            else Log("  README nenalezen");

            // docs/ folder
            var docsDir = Path.Combine(projectPath, "docs");
            if (Directory.Exists(docsDir))
            {
                // Every .md file below docs is listed, including those under docs/adr, so those
                // files count both here and as ADRs.
                result.DocsFiles = Directory.GetFiles(docsDir, "*.md", SearchOption.AllDirectories).ToList();
                Log($"  Nalezeno docs/ souborů: {result.DocsFiles.Count}");
            }

            // ADRs
            var adrDir = Path.Combine(projectPath, "docs", "adr");
            if (!Directory.Exists(adrDir)) adrDir = Path.Combine(projectPath, "adr");
            if (!Directory.Exists(adrDir)) adrDir = Path.Combine(projectPath, "docs", "decisions");
            if (Directory.Exists(adrDir))
            {
                result.AdrFiles = Directory.GetFiles(adrDir, "*.md", SearchOption.AllDirectories).ToList();
                Log($"  Nalezeno ADR: {result.AdrFiles.Count}");
            }

            // .planning/
            var planningDir = Path.Combine(projectPath, ".planning");
            if (Directory.Exists(planningDir))
            {
                // In RunAllAsync this runs after step 1 and step 2, so MAP.md and any planning
                // files step 2 created are included in this count.
                result.ExistingPlanningFiles = Directory.GetFiles(planningDir, "*.md", SearchOption.AllDirectories).ToList();
                Log($"  Existující .planning/ souborů: {result.ExistingPlanningFiles.Count}");
            }

            // SPEC files
            result.SpecFiles = Directory.GetFiles(projectPath, "SPEC*.md", SearchOption.TopDirectoryOnly).ToList();
            if (result.SpecFiles.Count > 0)
                Log($"  Nalezeno SPEC: {result.SpecFiles.Count}");
        }, ct);

        // When nothing was found, no DOCS.md is written and any earlier one is left as it was.
        if (result.HasAny)
        {
            var onboardingDir = Path.Combine(projectPath, ".planning", "onboarding");
            Directory.CreateDirectory(onboardingDir);
            var md = BuildDocsIngestMarkdown(result);
            await File.WriteAllTextAsync(Path.Combine(onboardingDir, "DOCS.md"), md, ct);
            Log($"  Zapsáno: .planning/onboarding/DOCS.md");
        }

        StepCompleted?.Invoke(2, result.HasAny
            ? $"Načteno: README={result.ReadmePath != null}, docs={result.DocsFiles.Count}, ADR={result.AdrFiles.Count}"
            : "Žádná existující dokumentace nenalezena");
        return result;
    }

    #endregion

    #region Step 4: Health Check

    /// <summary>
    /// Runs the checks in a fixed order on the thread pool, each one appending to the report's
    /// severity lists, then always writes HEALTH.md over any earlier one. Most checks read flags
    /// from the passed map rather than the disk, so a map from an earlier scan can give stale
    /// results if the project has changed since.
    /// </summary>
    public async Task<HealthReport> HealthCheckAsync(string projectPath, CodebaseMap map, CancellationToken ct = default)
    {
        Log("Krok 4/4: Health check a diagnostika...");

        var report = new HealthReport();
        await Task.Run(() =>
        {
            CheckMissingCriticalFiles(projectPath, map, report);
            CheckSecurityIssues(projectPath, map, report);
            CheckMissingTests(projectPath, map, report);
            CheckMissingCiCd(projectPath, map, report);
            CheckOutdatedDeps(projectPath, map, report);
            CheckPlanningHealth(projectPath, report);

            // The sum of the four lists. For example, 1 critical, 2 high, 1 medium and 3 low give
            // 7.
            report.TotalIssues = report.Critical.Count + report.High.Count + report.Medium.Count + report.Low.Count;
            Log($"  Nalezeno problémů: {report.TotalIssues} (kritické={report.Critical.Count}, vysoké={report.High.Count})");
        }, ct);

        var onboardingDir = Path.Combine(projectPath, ".planning", "onboarding");
        Directory.CreateDirectory(onboardingDir);
        var md = BuildHealthMarkdown(report, map);
        await File.WriteAllTextAsync(Path.Combine(onboardingDir, "HEALTH.md"), md, ct);
        Log($"  Zapsáno: .planning/onboarding/HEALTH.md");

        StepCompleted?.Invoke(3, $"Diagnostika: {report.TotalIssues} problémů, {report.Solutions.Count} řešení");
        return report;
    }

    /// <summary>
    /// Relies only on map flags. A missing README is high, a missing docker-compose is medium only
    /// when Go was detected as a language, and a missing Makefile is low.
    /// </summary>
    private static void CheckMissingCriticalFiles(string root, CodebaseMap map, HealthReport report)
    {
        if (!map.HasReadme)
            report.High.Add(new HealthIssue { Title = "Chybí README.md", Description = "Projekt nemá README — chybí základní dokumentace pro onboarding nových vývojářů.", Solution = "Vytvoř README.md s: popis projektu, setup instrukce, build, deploy, struktura." });

        // Languages holds display names, so the test uses Go rather than the .go extension.
        if (!map.HasDockerCompose && map.Languages.Contains("Go"))
            report.Medium.Add(new HealthIssue { Title = "Chybí docker-compose.yml", Description = "Pro lokální vývoj by měl být k dispozici docker-compose pro PostgreSQL/Redis.", Solution = "Vytvoř docker-compose.yml s databází a případně dalšími službami." });

        if (!map.HasMakefile)
            report.Low.Add(new HealthIssue { Title = "Chybí Makefile", Description = "Makefile zjednodušuje build/test/deploy příkazy.", Solution = "Vytvoř Makefile s targety: dev, build, test, deploy." });
    }

    /// <summary>
    /// Runs two checks: placeholder values in .env.example, and a .env file that .gitignore never
    /// mentions.
    /// </summary>
    private static void CheckSecurityIssues(string root, CodebaseMap map, HealthReport report)
    {
        // Check for common weak secrets in .env.example
        var envExample = Path.Combine(root, ".env.example");
        if (File.Exists(envExample))
        {
            var content = File.ReadAllText(envExample);
            // Triggers on change-me or admin123, or when the words password and secret both appear
            // anywhere in the file. For example, a DB_PASSWORD= line plus a JWT_SECRET= line is
            // enough.
            if (content.Contains("change-me", StringComparison.OrdinalIgnoreCase) ||
                content.Contains("admin123", StringComparison.OrdinalIgnoreCase) ||
                (content.Contains("password", StringComparison.OrdinalIgnoreCase) && content.Contains("secret", StringComparison.OrdinalIgnoreCase)))
            {
                report.High.Add(new HealthIssue
                {
                    Title = "Slabé placeholder secrets v .env.example",
                    Description = ".env.example obsahuje slabé placeholder hodnoty (change-me, admin123).",
                    Solution = "Aktualizuj .env.example s instrukcemi pro generování silných secrets (openssl rand -hex 32).",
                });
            }
        }

        // Check if .env exists but is missing from .gitignore
        if (map.HasGit && File.Exists(Path.Combine(root, ".env")))
        {
            // Reached only when .git exists at the root and a .env file sits next to it.
            var gitignore = Path.Combine(root, ".gitignore");
            // Without a .gitignore nothing is ignored, so .env is reported as well.
            var content = File.Exists(gitignore) ? File.ReadAllText(gitignore) : "";
            // Plain substring test: any mention of .env, such as a .env.local line, counts as
            // covering it.
            if (!content.Contains(".env", StringComparison.OrdinalIgnoreCase))
            {
                report.Critical.Add(new HealthIssue
                {
                    Title = ".env není v .gitignore",
                    Description = "Soubor .env existuje a není v .gitignore — risk leaku secrets do gitu.",
                    Solution = "Přidej .env do .gitignore.",
                });
            }
        }
    }

    /// <summary>
    /// Looks for a root test folder first, then for Go *_test.go files if Go was detected, then for
    /// C# files with Test in their names if C# was detected. The first hit stops the search, and a
    /// high issue is added only when all of them fail.
    /// </summary>
    private static void CheckMissingTests(string root, CodebaseMap map, HealthReport report)
    {
        // Check for test dirs
        var hasTestDir = new[] { "test", "tests", "__tests__", "spec" }
            .Any(d => Directory.Exists(Path.Combine(root, d)));

        // Check for test files in code
        if (!hasTestDir && map.Languages.Contains("Go"))
        {
            // Searches the whole tree on disk, including folders the enumeration prunes. Only
            // paths containing node_modules are dropped afterwards.
            hasTestDir = Directory.GetFiles(root, "*_test.go", SearchOption.AllDirectories)
                .Any(p => !p.Contains("node_modules"));
        }

        // Example: App/bin/Debug/FooTests.cs is excluded, while Core/TestHelper.cs counts because
        // the pattern matches Test anywhere in the name.
        if (!hasTestDir && map.Languages.Contains("C#"))
        {
            // Files under a "bin" or "obj" folder inside the project are excluded.
            hasTestDir = Directory.GetFiles(root, "*Test*.cs", SearchOption.AllDirectories)
                .Any(p => !Path.GetRelativePath(root, p).Split(Path.DirectorySeparatorChar).Any(d => d is "bin" or "obj"));
        }

        if (!hasTestDir)
        {
            report.High.Add(new HealthIssue
            {
                Title = "Chybí testy",
                Description = "V projektu nebyly nalezeny žádné testy.",
                Solution = "Přidej alespoň unit testy pro kritické moduly (auth, invoice CRUD, payments).",
            });
        }
    }

    /// <summary>
    /// Either GitHub Actions workflows or a .gitlab-ci.yml file suppresses this issue.
    /// </summary>
    private static void CheckMissingCiCd(string root, CodebaseMap map, HealthReport report)
    {
        if (!map.HasGitHubActions && !map.HasGitLabCi)
        {
            report.Medium.Add(new HealthIssue
            {
                Title = "Chybí CI/CD",
                Description = "Projekt nemá GitHub Actions ani GitLab CI konfiguraci.",
                Solution = "Vytvoř .github/workflows/ci.yml pro auto build + test na push/PR.",
            });
        }
    }

    /// <summary>
    /// Adds a low-priority reminder for each manifest path the map holds. It runs no tool and
    /// inspects no versions.
    /// </summary>
    private static void CheckOutdatedDeps(string root, CodebaseMap map, HealthReport report)
    {
        // npm packages check
        if (map.PackageJsonPath != null)
        {
            report.Low.Add(new HealthIssue
            {
                Title = "Zkontrolovat zastaralé npm závislosti",
                Description = "Spusť `npm outdated` pro kontrolu zastaralých balíčků.",
                Solution = "Pravidelně aktualizuj závislosti, hlídej security advisories (npm audit).",
            });
        }

        // Go modules check
        if (map.GoModPath != null)
        {
            report.Low.Add(new HealthIssue
            {
                Title = "Zkontrolovat zastaralé Go moduly",
                Description = "Spusť `go list -m -u all` pro kontrolu aktualizací.",
                Solution = "Pravidelně `go get -u` a `go mod tidy`.",
            });
        }
    }

    /// <summary>
    /// Returns early when .planning is missing. Otherwise each of the three standard files that is
    /// absent adds a medium issue. In RunAllAsync, step 2 runs first and creates any of them that
    /// were missing.
    /// </summary>
    private static void CheckPlanningHealth(string root, HealthReport report)
    {
        var planningDir = Path.Combine(root, ".planning");
        if (!Directory.Exists(planningDir)) return;

        var expectedFiles = new[] { "PROJECT.md", "ROADMAP.md", "STATE.md" };
        foreach (var f in expectedFiles)
        {
            if (!File.Exists(Path.Combine(planningDir, f)))
            {
                report.Medium.Add(new HealthIssue
                {
                    Title = $"Chybí .planning/{f}",
                    Description = $"GSD planning artefakt {f} neexistuje.",
                    Solution = $"Vytvoř .planning/{f} — můžeš použít gsd-new-project nebo gsd-onboard.",
                });
            }
        }
    }

    #endregion

    #region Full Run

    /// <summary>
    /// Runs the four steps in sequence and passes the step 1 map to steps 2 and 4. An exception in
    /// any step ends the run, so SUMMARY.md is not written and AllCompleted is not raised.
    /// Cancellation surfaces as an exception from whichever await observes the token.
    /// </summary>
    public async Task<OnboardingReport> RunAllAsync(string projectPath, CancellationToken ct = default)
    {
        var report = new OnboardingReport { ProjectPath = projectPath };
        report.Map = await MapCodebaseAsync(projectPath, ct);
        await OnboardProjectAsync(projectPath, report.Map, ct);
        report.Docs = await IngestDocsAsync(projectPath, ct);
        report.Health = await HealthCheckAsync(projectPath, report.Map, ct);

        // Write summary
        var summaryDir = Path.Combine(projectPath, ".planning", "onboarding");
        Directory.CreateDirectory(summaryDir);
        var summaryPath = Path.Combine(summaryDir, "SUMMARY.md");
        var markdown = BuildSummaryMarkdown(report);
        // SUMMARY.md is overwritten on every full run.
        await File.WriteAllTextAsync(summaryPath, markdown, ct);
        Log($"Zapsáno: .planning/onboarding/SUMMARY.md");

        AllCompleted?.Invoke(report);
        return report;
    }

    #endregion

    #region Markdown generation

    /// <summary>
    /// Checks only the given folder, not subfolders. Returns the combined path when the file exists
    /// and null otherwise; the null! lets callers chain ?? fallbacks.
    /// </summary>
    private static string FindFile(string root, string name)
    {
        var path = Path.Combine(root, name);
        return File.Exists(path) ? path : null!;
    }

    /// <summary>
    /// Template for MAP.md. The closing quotes sit at column zero, so no indentation is stripped
    /// from the content lines. The date stamp uses local time, and with no modules the table has a
    /// header but no rows.
    /// </summary>
    private static string BuildMapMarkdown(CodebaseMap map) => $"""
# Codebase Map — {map.ProjectName}

> Generováno automaticky Lorrino Onboarding.
> Datum: {DateTime.Now:yyyy-MM-dd}

## Projekt

**{map.ProjectName}** — detekovaný tech stack a architektura.

## Tech stack

### Jazyky
{string.Join("\n", map.Languages.Select(l => $"- {l}"))}

### Frameworks
{(map.Frameworks.Count > 0 ? string.Join("\n", map.Frameworks.Select(f => $"- {f}")) : "- (nedetekováno)")}

### Integrace
{(map.Integrations.Count > 0 ? string.Join("\n", map.Integrations.Select(i => $"- {i}")) : "- (nedetekováno)")}

## Struktura

- Top-level adresáře: {string.Join(", ", map.TopLevelDirs)}
- Git: {(map.HasGit ? "ano" : "ne")}
- Docker Compose: {(map.HasDockerCompose ? "ano" : "ne")}
- Dockerfile: {(map.HasDockerfile ? "ano" : "ne")}
- Makefile: {(map.HasMakefile ? "ano" : "ne")}
- CI/CD: {(map.HasGitHubActions ? "GitHub Actions" : map.HasGitLabCi ? "GitLab CI" : "ne")}

## Moduly ({map.Modules.Count})

| Modul | Jazyk | Cesta | Souborů |
|-------|-------|-------|--------|
{string.Join("\n", map.Modules.Select(m => $"| {m.Name} | {m.Language} | `{m.Path}` | {m.FileCount} |"))}

## Dokumentace

- README: {(map.HasReadme ? "ano" : "ne")}
- docs/ složka: {(map.HasDocsDir ? "ano" : "ne")}
- ADRs: {(map.HasAdrs ? $"ano ({map.AdrCount})" : "ne")}

## Statistiky

- Celkem souborů: {map.TotalFiles}
- Jazyků: {map.Languages.Count}
- Frameworků: {map.Frameworks.Count}
- Modulů: {map.Modules.Count}
- Integrací: {map.Integrations.Count}

""";

    /// <summary>
    /// Template for PROJECT.md. It is used only when PROJECT.md is absent, so its values reflect
    /// the first onboarding run that created the file.
    /// </summary>
    private static string BuildProjectMarkdown(CodebaseMap map) => $"""
# {map.ProjectName} — Projektová dokumentace

> Generováno automaticky Lorrino Onboarding.
> Datum: {DateTime.Now:yyyy-MM-dd}

## Přehled

**{map.ProjectName}** — projekt detekovaný během onboardingu.

## Tech stack

- **Jazyky:** {string.Join(", ", map.Languages)}
- **Frameworky:** {string.Join(", ", map.Frameworks)}
- **Integrace:** {string.Join(", ", map.Integrations)}

## Architektura

- Top-level adresáře: {string.Join(", ", map.TopLevelDirs)}
- Modulů: {map.Modules.Count}

## Moduly

{string.Join("\n", map.Modules.Select(m => $"- **{m.Name}** ({m.Language}) — `{m.Path}`"))}

## Dokumentace

- [codebase/MAP.md](./codebase/MAP.md) — detailní codebase mapa
- [ROADMAP.md](./ROADMAP.md) — návrh vylepšení
- [STATE.md](./STATE.md) — aktuální stav

""";

    /// <summary>
    /// Uses only the project name and the date. The listed phases are fixed text, the same for
    /// every project.
    /// </summary>
    private static string BuildRoadmapMarkdown(CodebaseMap map) => $"""
# Roadmap — {map.ProjectName}

> Generováno automaticky Lorrino Onboarding.
> Datum: {DateTime.Now:yyyy-MM-dd}

## Doporučené vylepšení

Na základě analýzy projektu doporučujeme následující phases:

## Phase 1: Dokumentace

- Vytvořit/upravit README.md
- Doplnit API dokumentaci
- Vytvořit ARCHITECTURE.md

## Phase 2: Test coverage

- Unit testy pro kritické moduly
- E2E testy pro klíčové cesty

## Phase 3: CI/CD

- GitHub Actions / GitLab CI
- Auto build + test na push

## Phase 4: Bezpečnost

- Audit secrets
- Input validation
- Rate limiting

## Phase 5: Monitoring

- Logování
- Error tracking
- Metrics

""";

    /// <summary>
    /// Template for STATE.md. The timeline entry records local time to the minute, and the file is
    /// written only when absent.
    /// </summary>
    private static string BuildStateMarkdown(CodebaseMap map) => $"""
# State — {map.ProjectName}

> Generováno automaticky Lorrino Onboarding.
> Datum: {DateTime.Now:yyyy-MM-dd}

## Status: Onboarded

Projekt byl zmapován Lorrino Onboarding modulem.

## Co funguje

- [x] Zdrojový kód přítomen ({map.TotalFiles} souborů)
- [x] Tech stack detekován ({map.Languages.Count} jazyků)
- [x] Moduly identifikovány ({map.Modules.Count})

## Timeline

- {DateTime.Now:yyyy-MM-dd HH:mm} — Onboarding dokončen

## Next steps

Viz [ROADMAP.md](./ROADMAP.md) pro návrh vylepšení.

""";

    /// <summary>
    /// An empty list renders as an empty string, which leaves a blank line in its place. The README
    /// line shows the path exactly as it was found.
    /// </summary>
    private static string BuildDocsIngestMarkdown(DocIngestResult r) => $"""
# Docs Ingest — dokumentace

> Generováno automaticky Lorrino Onboarding.
> Datum: {DateTime.Now:yyyy-MM-dd}

## Nalezená dokumentace

- README: {(r.ReadmePath != null ? "ano (`" + r.ReadmePath + "`)" : "ne")}
- docs/ souborů: {r.DocsFiles.Count}
- ADRs: {r.AdrFiles.Count}
- SPEC souborů: {r.SpecFiles.Count}
- Existující .planning/ souborů: {r.ExistingPlanningFiles.Count}

## Seznam

{(r.DocsFiles.Count > 0 ? "### docs/\n" + string.Join("\n", r.DocsFiles.Select(p => "- `" + p + "`")) : "")}

{(r.AdrFiles.Count > 0 ? "### ADRs\n" + string.Join("\n", r.AdrFiles.Select(p => "- `" + p + "`")) : "")}

{(r.SpecFiles.Count > 0 ? "### SPECs\n" + string.Join("\n", r.SpecFiles.Select(p => "- `" + p + "`")) : "")}

""";

    /// <summary>
    /// Each issue becomes a third-level heading followed by its description and solution, separated
    /// by blank lines. An empty severity list gets a fixed placeholder sentence instead.
    /// </summary>
    private static string BuildHealthMarkdown(HealthReport r, CodebaseMap map) => $"""
# Health Check — {map.ProjectName}

> Generováno automaticky Lorrino Onboarding.
> Datum: {DateTime.Now:yyyy-MM-dd}

## Souhrn

- **Kritické:** {r.Critical.Count}
- **Vysoké:** {r.High.Count}
- **Střední:** {r.Medium.Count}
- **Nízké:** {r.Low.Count}
- **Celkem:** {r.TotalIssues}

---

## Kritické problémy

{(r.Critical.Count > 0 ? string.Join("\n\n", r.Critical.Select(i => $"### {i.Title}\n\n{i.Description}\n\n**Řešení:** {i.Solution}")) : "Žádné kritické problémy.")}

---

## Vysoké priority

{(r.High.Count > 0 ? string.Join("\n\n", r.High.Select(i => $"### {i.Title}\n\n{i.Description}\n\n**Řešení:** {i.Solution}")) : "Žádné vysoké priority.")}

---

## Střední priority

{(r.Medium.Count > 0 ? string.Join("\n\n", r.Medium.Select(i => $"### {i.Title}\n\n{i.Description}\n\n**Řešení:** {i.Solution}")) : "Žádné střední priority.")}

---

## Nízké priority

{(r.Low.Count > 0 ? string.Join("\n\n", r.Low.Select(i => $"### {i.Title}\n\n{i.Description}\n\n**Řešení:** {i.Solution}")) : "Žádné nízké priority.")}

""";

    /// <summary>
    /// Lists only the first 20 module names, although the heading shows the full count: 35 modules
    /// give a heading of 35 and 20 names. The artifact table is fixed text and lists DOCS.md even
    /// when step 3 wrote none.
    /// </summary>
    private static string BuildSummaryMarkdown(OnboardingReport r) => $"""
# Onboarding Summary — {r.Map.ProjectName}

> Generováno automaticky Lorrino Onboarding.
> Datum: {DateTime.Now:yyyy-MM-dd}

## Co bylo zjištěno

### Projekt
**{r.Map.ProjectName}** — {string.Join(", ", r.Map.Languages)} projekt.

### Tech stack
- **Jazyky:** {string.Join(", ", r.Map.Languages)}
- **Frameworky:** {string.Join(", ", r.Map.Frameworks)}
- **Integrace:** {string.Join(", ", r.Map.Integrations)}

### Moduly ({r.Map.Modules.Count})
{string.Join(", ", r.Map.Modules.Select(m => m.Name).Take(20))}

### Dokumentace
- README: {(r.Map.HasReadme ? "ano" : "ne")}
- docs/: {(r.Map.HasDocsDir ? "ano" : "ne")}
- ADRs: {(r.Map.HasAdrs ? $"ano ({r.Map.AdrCount})" : "ne")}

### Health check
- Kritické: {r.Health.Critical.Count}
- Vysoké: {r.Health.High.Count}
- Střední: {r.Health.Medium.Count}
- Nízké: {r.Health.Low.Count}

## Vytvořené artefakty

| Soubor | Obsah |
|--------|-------|
| `.planning/codebase/MAP.md` | Codebase mapa |
| `.planning/PROJECT.md` | Projektová dokumentace |
| `.planning/ROADMAP.md` | Roadmapa vylepšení |
| `.planning/STATE.md` | Aktuální stav |
| `.planning/onboarding/DOCS.md` | Ingest dokumentace |
| `.planning/onboarding/HEALTH.md` | Health check report |
| `.planning/onboarding/SUMMARY.md` | Tento shrnutí |

## Doporučení

Viz [HEALTH.md](./HEALTH.md) pro detailní seznam problémů a řešení.

""";

    #endregion
}
