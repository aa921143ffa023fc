global using Xunit;

// The examples and measurements run on the stand-in device's wall-clock stream; run one test at a
// time so that no test slows another past its timing.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
