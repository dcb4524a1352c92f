using Xunit;

// The engine stand-in and the native allocation counter are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
