using Xunit;

// The tests share process-wide state: the settings ini and Data folder beside the test
// assembly, HelmDialog.Mirror, and the WinForms driver. They run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
