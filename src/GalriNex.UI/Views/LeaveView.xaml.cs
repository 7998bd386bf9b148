namespace GalriNex.UI.Views;

public partial class LeaveView { public LeaveView() { InitializeComponent(); } }
