using System.Windows.Controls;

namespace GarnoNor.WPF.Views;
public partial class RankInfoView : UserControl { public RankInfoView() { InitializeComponent(); } }
