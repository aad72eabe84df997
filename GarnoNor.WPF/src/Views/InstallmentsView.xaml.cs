using System.Windows.Controls;

namespace GarnoNor.WPF.Views;
public partial class InstallmentsView : UserControl { public InstallmentsView() { InitializeComponent(); } }
