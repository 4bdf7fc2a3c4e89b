namespace ZALNERO.Offline.Enrollment.ViewModel.Tabs
{
    /// <summary>
    /// Home TAB View Model.
    /// </summary>
    internal class HomeTabViewModel : EnrollmentViewModelBase
    {
        /// <summary>
        /// Has no state of its own; exists as the Home tab's data context.
        /// </summary>
        public HomeTabViewModel() { }
    }
}
