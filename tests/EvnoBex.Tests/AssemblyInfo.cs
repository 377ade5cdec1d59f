using Xunit;

// The stand-in world is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
