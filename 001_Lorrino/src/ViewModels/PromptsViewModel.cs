/*
 * Lists the Markdown prompt files in a project's .planning/prompts folder, loads a chosen one into
 * an editor and writes the editor text back to disk. RefreshPrompts, also reached through
 * LoadPrompts, stores the project root that OnSavePrompt later depends on and rebuilds Prompts
 * from the folder. Selecting a row fills EditorText with the whole file and Metadata with its
 * first lines. A new prompt resets the editor. Saving derives a file name from EditorTitle, writes
 * the file, reloads the list and replaces the title with that name.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Input;

namespace Lorrino.ViewModels
{
    public sealed class PromptsViewModel : ObservableObject
    {
        private PromptRow? _selectedPrompt;

        public string SelectedTab { get => _selectedTab; set => Set(ref _selectedTab, value); }
        private string _selectedTab = "Registry";
        public string Search { get => _search; set => Set(ref _search, value); }
        private string _search = "";
        public string EditorTitle { get => _editorTitle; set => Set(ref _editorTitle, value); }
        private string _editorTitle = "Editor";
        public string EditorText { get => _editorText; set => Set(ref _editorText, value); }
        private string _editorText = "";
        public string Status { get => _status; set => Set(ref _status, value); }
        private string _status = "Žádné prompty. Vytvoř složku .planning/prompts/ a přidej .md soubory.";

        public ObservableCollection<string> Tabs { get; } = new()
        {
            "Registry",
            "Verze"
        };

        public ObservableCollection<PromptRow> Prompts { get; } = new();
        public ObservableCollection<string> Metadata { get; } = new();
        public ObservableCollection<PromptVersionRow> Versions { get; } = new();

        public ICommand SelectPromptCommand { get; }
        public ICommand NewPromptCommand { get; }
        public ICommand SavePromptCommand { get; }
        public ICommand DiffPromptCommand { get; }
        public ICommand TestPromptCommand { get; }

        public PromptRow? SelectedPrompt
        {
            get => _selectedPrompt;
            set => Set(ref _selectedPrompt, value);
        }

        /// <summary>
        /// Set by RefreshPrompts even when the path is invalid, so OnSavePrompt checks again that
        /// the folder exists.
        /// </summary>
        private string? _projectRoot;

        public PromptsViewModel()
        {
            SelectPromptCommand = new RelayCommand(OnSelectPrompt);
            NewPromptCommand = new RelayCommand(OnNewPrompt);
            SavePromptCommand = new RelayCommand(OnSavePrompt);
            DiffPromptCommand = new RelayCommand(() =>
            {
                Status = "Diff není dostupný — není uložená předchozí verze.";
            });
            TestPromptCommand = new RelayCommand(() =>
            {
                Status = "Test promptu vyžaduje spuštěného agenta.";
            });

            // EditorTitle stays "Editor", which OnSavePrompt treats as nothing selected, and the
            // editor shows the initial no-prompts hint from Status.
            EditorTitle = "Editor";
            EditorText = Status;
        }

        public void LoadPrompts(string projectRoot)
        {
            RefreshPrompts(projectRoot);
        }

        public void RefreshPrompts(string projectRoot)
        {
            _projectRoot = projectRoot;
            // Cleared before any early return, so a missing root or folder leaves the list empty.
            Prompts.Clear();

            if (string.IsNullOrWhiteSpace(projectRoot) || !Directory.Exists(projectRoot))
            {
                Status = "Žádný projekt — otevři nebo vytvoř projekt.";
                return;
            }

            var promptsDir = Path.Combine(projectRoot, ".planning", "prompts");
            if (!Directory.Exists(promptsDir))
            {
                Status = "Žádné prompty. Vytvoř složku .planning/prompts/ a přidej .md soubory.";
                return;
            }

            try
            {
                // Every path shares the same folder, so sorting by full path orders the files by
                // name.
                var mdFiles = Directory.EnumerateFiles(promptsDir, "*.md")
                    .OrderBy(f => f)
                    .ToList();

                if (mdFiles.Count == 0)
                {
                    Status = "Žádné prompty. Vytvoř složku .planning/prompts/ a přidej .md soubory.";
                    return;
                }

                foreach (var file in mdFiles)
                {
                    // This per-file catch lets one failing file be skipped without losing the
                    // others. The outer catch covers errors from enumerating the folder itself.
                    try
                    {
                        var name = Path.GetFileNameWithoutExtension(file) ?? "";
                        var category = ParseCategory(name);
                        var lastWrite = File.GetLastWriteTime(file);
                        var modified = lastWrite.ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.CurrentCulture);
                        // Colour, version and the dash are fixed for every row. Only the name,
                        // category and last-write time come from the file.
                        Prompts.Add(new PromptRow(name, category, "#89b4fa", "v1", "—", modified)
                        {
                            FilePath = file
                        });
                    }
                    catch
                    {
                        // Skip unreadable files silently.
                    }
                }

                // The count can still be zero here if every file was skipped by the inner catch.
                Status = Prompts.Count > 0
                    ? $"Načteno {Prompts.Count} promptů."
                    : "Žádné prompty. Vytvoř složku .planning/prompts/ a přidej .md soubory.";
            }
            catch (Exception ex)
            {
                Status = $"Chyba při načítání promptů: {ex.Message}";
            }
        }

        private void OnSelectPrompt(object? parameter)
        {
            // Any parameter that is not a PromptRow is ignored without a status message.
            if (parameter is not PromptRow row)
                return;

            if (string.IsNullOrWhiteSpace(row.FilePath) || !File.Exists(row.FilePath))
            {
                Status = $"Soubor pro {row.Name} neexistuje.";
                return;
            }

            try
            {
                // The title is assigned before the read. If the read fails, the title already
                // shows this row while EditorText and SelectedPrompt keep their earlier values.
                EditorTitle = row.Name;
                EditorText = File.ReadAllText(row.FilePath);
                SelectedPrompt = row;
                Metadata.Clear();
                Versions.Clear();

                // Show the first lines of the file as metadata.
                var lines = File.ReadAllLines(row.FilePath);
                // A file with fewer than five lines contributes all of its lines. TrimEnd drops
                // trailing whitespace such as a stray carriage return.
                var metaLines = lines.Take(5).Select(l => l.TrimEnd()).ToList();
                foreach (var line in metaLines)
                {
                    Metadata.Add(line);
                }

                Status = $"Načteno {row.Name}.";
            }
            catch (Exception ex)
            {
                Status = $"Chyba při načítání {row.Name}: {ex.Message}";
            }
        }

        private void OnNewPrompt()
        {
            // Because this title differs from "Editor", saving is allowed. SanitizeFileName turns
            // it into "Nový-prompt.md".
            EditorTitle = "Nový prompt";
            EditorText = "# Název promptu\n\nPopis...\n\n## Instrukce\n\nTvoje instrukce...";
            SelectedPrompt = null;
            Metadata.Clear();
            Versions.Clear();
            Status = "Nový prompt — klikni Uložit.";
        }

        private void OnSavePrompt()
        {
            // "Editor" is the placeholder title set by the constructor, meaning no prompt was
            // selected or created.
            if (string.IsNullOrWhiteSpace(EditorTitle) || EditorTitle == "Editor")
            {
                Status = "Nejprve vyber nebo vytvoř prompt.";
                return;
            }

            if (string.IsNullOrWhiteSpace(_projectRoot) || !Directory.Exists(_projectRoot))
            {
                Status = "Žádný projekt — otevři nebo vytvoř projekt.";
                return;
            }

            // For example, " my  prompt " becomes "my-prompt", giving
            // .planning/prompts/my-prompt.md.
            var fileName = SanitizeFileName(EditorTitle);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                Status = "Neplatný název promptu.";
                return;
            }

            var promptsDir = Path.Combine(_projectRoot, ".planning", "prompts");
            var filePath = Path.Combine(promptsDir, fileName + ".md");

            try
            {
                Directory.CreateDirectory(promptsDir);
                // An existing file with the same name is overwritten without a prompt.
                File.WriteAllText(filePath, EditorText);

                // RefreshPrompts sets its own load-count status, which the next line replaces.
                // Setting the title to the cleaned name makes a later save hit the same file.
                RefreshPrompts(_projectRoot);
                Status = $"Uloženo do .planning/prompts/{fileName}.md.";
                EditorTitle = fileName;
            }
            catch (Exception ex)
            {
                Status = $"Chyba při ukládání: {ex.Message}";
            }
        }

        private static string ParseCategory(string fileNameWithoutExt)
        {
            // For example, "agent-setup-v2" gives category "agent", and a name starting with '-'
            // gives an empty category.
            if (fileNameWithoutExt.Contains('-'))
            {
                return fileNameWithoutExt.Split('-')[0];
            }

            return "prompt";
        }

        private static string SanitizeFileName(string title)
        {
            var safe = title.Trim();
            // Each invalid file-name character is removed, not replaced.
            foreach (var ch in Path.GetInvalidFileNameChars())
            {
                safe = safe.Replace(ch.ToString(), "");
            }

            // Runs of spaces collapse into one hyphen, so "a   b" becomes "a-b".
            safe = string.Join("-", safe.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));

            // Ensure .md extension is not included by the save button concatenation.
            if (safe.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
            {
                // Only one suffix is removed, so "plan.md" becomes "plan" and "a.md.md" becomes
                // "a.md". A title of just ".md" ends up empty and is rejected by the caller.
                safe = safe[..^3];
            }

            return safe;
        }
    }
}
