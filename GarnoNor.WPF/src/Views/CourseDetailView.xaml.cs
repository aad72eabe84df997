using System.Windows.Controls;

namespace GarnoNor.WPF.Views;
public partial class CourseDetailView : UserControl { public CourseDetailView() { InitializeComponent(); } }
