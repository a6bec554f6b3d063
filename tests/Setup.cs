using Xunit;

// The tests run one at a time, so no two billing listeners race for the same free port.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
