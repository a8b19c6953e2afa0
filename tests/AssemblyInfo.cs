using Xunit;

// The stand-in lights answer DNS-SD on one shared port: tests that start them must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
