/*
 * Avalonia user control whose constructor loads its markup-defined layout through
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace Lorrino.Views;

public partial class ResumeView : UserControl
{
    public ResumeView()
    {
        InitializeComponent();
    }
}
