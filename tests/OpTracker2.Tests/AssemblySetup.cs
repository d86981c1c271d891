using Xunit;

// The app keeps one settings database and fixed device ports per process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
