using System.Windows.Controls;

namespace GarnoNor.WPF.Views;
public partial class OrdersView : UserControl { public OrdersView() { InitializeComponent(); } }
