using Xunit;

// The workflow steps keep their services in static fields, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
