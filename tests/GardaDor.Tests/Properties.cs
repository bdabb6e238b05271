using Xunit;

// The add-in keeps state in one registry key, one ini file and static events: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
