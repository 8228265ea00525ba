using Xunit;

// The offline cache is one shared SQLite file: run the tests one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
