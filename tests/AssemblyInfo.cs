// Every test drives the one device that GARDENOR_DEVICE names, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
