using Xunit;

// The engine stand-in and the plug-in's content are process-wide, as in the game: tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
