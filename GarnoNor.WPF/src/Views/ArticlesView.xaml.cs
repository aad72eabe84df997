using System.Windows.Controls;

namespace GarnoNor.WPF.Views;
public partial class ArticlesView : UserControl { public ArticlesView() { InitializeComponent(); } }
