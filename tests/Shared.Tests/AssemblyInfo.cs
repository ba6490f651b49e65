using Xunit;

// Each end-to-end test starts the program and the stand-ins as processes; run one at a time so that a
// loaded machine does not run out the connect timeouts.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
