/*
 * Shows the error-reporting screen by binding the given view model and retitling the application's
 * main window, and it passes each item's View click to the diagnostic source bound to that item.
 */
using Omron.Evtarel.ErrorReporting.Core.Properties;
using Omron.Evtarel.ErrorReporting.Implementation.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Omron.Evtarel.ErrorReporting.Implementation.Views
{
    /// <summary>
    /// Interaction logic for ErrorReportingView.xaml
    /// </summary>
    public sealed partial class ErrorReportingView : UserControl
    {
        public ErrorReportingView(ErrorReportingViewModel viewModel)
        {
            InitializeComponent();

            this.DataContext = viewModel;

            // The main window must already exist when this view is built, because Title is set on
            // it directly.
            System.Windows.Application.Current.MainWindow.Title = Core.Properties.Resources.Title;
        }

        /// <summary>
        /// The sender's DataContext must be a BaseDiagnosticSource, or the cast throws.
        /// </summary>
        private void OnViewClick(object sender, RoutedEventArgs e)
        {
            // Each item's View button views the source the item shows.
            ((Core.BaseDiagnosticSource)((FrameworkElement)sender).DataContext).View(sender);
        }
    }
}
