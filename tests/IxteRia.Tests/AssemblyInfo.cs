// The code under test keeps its state in statics (the running Excel, licence checks) and shows
// WinForms windows: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
