using System.Windows.Controls;

namespace GarnoNor.WPF.Views;
public partial class OrderDetailView : UserControl { public OrderDetailView() { InitializeComponent(); } }
