// Every test drives one real game window and MonoGame's shared keyboard state, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
