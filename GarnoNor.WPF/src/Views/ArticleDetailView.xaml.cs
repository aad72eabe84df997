using System.Windows.Controls;

namespace GarnoNor.WPF.Views;
public partial class ArticleDetailView : UserControl { public ArticleDetailView() { InitializeComponent(); } }
