namespace GalriNex.UI.Views;

public partial class LoanView { public LoanView() { InitializeComponent(); } }
