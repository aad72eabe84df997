using System.Windows.Controls;

namespace GarnoNor.WPF.Views;
public partial class MyCoursesView : UserControl { public MyCoursesView() { InitializeComponent(); } }
