// The scripts and the stand-in engine keep static state (one scene per process): tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
