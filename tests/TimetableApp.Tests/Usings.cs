// Shared test settings: the database service keeps one file beside the test assembly, so no two tests run at once.
global using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
