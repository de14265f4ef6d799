using Xunit;

// The tests share Mono's process-wide registry, event log and folders.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
