using System.Windows.Controls;

namespace GarnoNor.WPF.Views;
public partial class BookmarksView : UserControl { public BookmarksView() { InitializeComponent(); } }
