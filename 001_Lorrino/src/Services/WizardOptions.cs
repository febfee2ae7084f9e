using Lorrino.ViewModels;

namespace Lorrino.Services.Wizard;

/// <summary>
/// The new-project wizard's choices (<c>MainViewModel.Config</c>). The code reads TargetPath and GlobalInstall;
/// the other options are the wizard's own.
/// </summary>
public sealed class WizardOptions : ObservableObject
{
    private string _projectName = "";
    private string _targetPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "projects");
    private string _selectedGsdProfile = "Medium";
    private string _selectedCcModelProfile = "Balanced";
    private bool _useParallel = true;
    private bool _commitPlanning = true;
    private bool _useResearch = true;
    private bool _usePlanCheck = true;
    private bool _usePlanVerifier = true;
    private bool _useDriftGuard = true;
    private bool _globalInstall;

    public string ProjectName { get => _projectName; set => Set(ref _projectName, value); }
    public string TargetPath { get => _targetPath; set => Set(ref _targetPath, value); }
    public string SelectedGsdProfile { get => _selectedGsdProfile; set => Set(ref _selectedGsdProfile, value); }
    public string SelectedCcModelProfile { get => _selectedCcModelProfile; set => Set(ref _selectedCcModelProfile, value); }
    public bool UseParallel { get => _useParallel; set => Set(ref _useParallel, value); }
    public bool CommitPlanning { get => _commitPlanning; set => Set(ref _commitPlanning, value); }
    public bool UseResearch { get => _useResearch; set => Set(ref _useResearch, value); }
    public bool UsePlanCheck { get => _usePlanCheck; set => Set(ref _usePlanCheck, value); }
    public bool UsePlanVerifier { get => _usePlanVerifier; set => Set(ref _usePlanVerifier, value); }
    public bool UseDriftGuard { get => _useDriftGuard; set => Set(ref _useDriftGuard, value); }
    public bool GlobalInstall { get => _globalInstall; set => Set(ref _globalInstall, value); }
}
