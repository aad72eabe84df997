/*
 * Code-behind for the wallet view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace GarnoNor.WPF.Views;

public partial class WalletView : UserControl
{
    public WalletView() { InitializeComponent(); }
}
