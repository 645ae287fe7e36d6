// The engine stand-in holds one scene and one clock: test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
