/*
 * Avalonia user control whose constructor only loads its markup-defined layout, adding no state or
 * behaviour.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;

#pragma warning disable IDE0079 // Remove unnecessary suppression
#pragma warning disable CA1515 // Consider making public types internal
#pragma warning disable CA1822 // Make member static
#pragma warning restore IDE0079 // Remove unnecessary suppression
namespace Lorrino.Views;

public partial class CloudStorageView : UserControl
{
	public CloudStorageView()
	{
		// Builds the child controls from the paired AXAML markup, so it must run before any of
		// them are used.
		InitializeComponent();
	}
}
