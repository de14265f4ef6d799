/*
 * Runs the bootstrapper end to end and resolves the view model from the container it returns.
 * Saving is expected to be disabled until every source has loaded, and the six sources are
 * expected to be listed with the non-optional ones first.
 */
namespace Omron.Evtarel.ErrorReporting.Tests
{
    using System.Linq;

    using Omron.Evtarel.ErrorReporting.Implementation.ViewModels;
    using Omron.Evtarel.ErrorReporting.Shell;

    using Unity;

    using Xunit;

    public class BootstrapperTests : TestEnvironment
    {
        [Fact]
        public void StartListsTheSixSourcesNonOptionalFirstAndInitialisesThem()
        {
            this.UseUiThread();
            var viewModel = new Bootstrapper().Run().Resolve<ErrorReportingViewModel>();

            // Checked before waiting, so it shows that Save is off while the sources are still
            // loading.
            Assert.False(viewModel.SaveCommand.CanExecute(null));
            this.RunUntil(() => viewModel.IsInitialised);

            Assert.Equal(
                new[] { "Logs", "Environment", "Registry", "SysmacStudioFiles", "SolutionFiles", "EventLogs" },
                viewModel.DiagnosticSources.Select(s => s.FileName));
            Assert.Equal(new[] { false, false, false, true, true, true }, viewModel.DiagnosticSources.Select(s => s.Optional));
            Assert.True(viewModel.SaveCommand.CanExecute(null));
            Assert.Equal(100, viewModel.WorkInProgressPercentage);
        }
    }
}
