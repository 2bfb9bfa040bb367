/*
 * Adds to ProcessView a private enum that names its three layout modes.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace CyneNia.Views
{
    public partial class ProcessView : UserControl
    {
        private enum LayoutMode
        {
            Wide,
            Medium,
            Compact
        }
    }
}
