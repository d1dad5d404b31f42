using Lordalin.Models;

namespace Lordalin
{
    public partial class MainForm
    {
        /// <summary>
        /// The Overview's findings store: a dirty mark against the state last loaded from the audit
        /// database. Findings just loaded from the database are the clean baseline
        /// (<see cref="FindingStoreState.ResetDirty"/>, MainForm.ServerOverview.cs).
        /// </summary>
        internal sealed class FindingStoreState
        {
            internal bool IsDirty { get; private set; } = true;
            internal void ResetDirty() => IsDirty = false;
        }

        internal FindingStoreState FindingStore { get; } = new();

        private sealed partial class AssessmentPageScope
        {
            /// <summary>The settings the findings were last bound to, applied once findings are loaded.</summary>
            internal AppSettings findingBindingConfig;
            internal void SetFindingBindingConfig(AppSettings settings) => findingBindingConfig = settings;
        }
    }
}
