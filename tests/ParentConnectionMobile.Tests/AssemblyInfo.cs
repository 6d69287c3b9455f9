// The UI tests share one main loop, Application.Current and environment settings: run tests one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
