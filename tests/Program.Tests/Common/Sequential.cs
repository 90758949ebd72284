using Xunit;

// The host stand-in's queued dialog answers and picks, the add-in's settings files and its server address are
// shared by the whole process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
