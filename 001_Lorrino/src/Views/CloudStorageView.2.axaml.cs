using Avalonia.Controls;

namespace Lorrino.Views;

public partial class CloudStorageView : UserControl
{
}
