using Xunit;

// The tests share one database file, the stand-ins' files and the message loop: run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
