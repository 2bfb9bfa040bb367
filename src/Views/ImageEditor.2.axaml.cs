using Avalonia.Controls;

namespace CyneNia.Views;

public partial class ImageEditor : UserControl
{
}
