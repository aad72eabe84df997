using System.Windows.Controls;

namespace GarnoNor.WPF.Views;
public partial class CertificatesView : UserControl { public CertificatesView() { InitializeComponent(); } }
