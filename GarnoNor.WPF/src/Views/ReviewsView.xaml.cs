using System.Windows.Controls;

namespace GarnoNor.WPF.Views;
public partial class ReviewsView : UserControl { public ReviewsView() { InitializeComponent(); } }
