using System.Windows.Controls;

namespace GarnoNor.WPF.Views;
public partial class DownloadsView : UserControl { public DownloadsView() { InitializeComponent(); } }
