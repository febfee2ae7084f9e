/*
 * Avalonia user control whose constructor only loads its declared markup.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Lorrino.Views;

public partial class OnboardingView : UserControl
{
    public OnboardingView()
    {
        InitializeComponent();
    }
}
