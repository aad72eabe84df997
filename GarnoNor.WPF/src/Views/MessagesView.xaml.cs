using System.Windows.Controls;

namespace GarnoNor.WPF.Views;
public partial class MessagesView : UserControl { public MessagesView() { InitializeComponent(); } }
