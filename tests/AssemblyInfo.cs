using Xunit;

// Collections share process-wide state (Settings and its proxy type, open dialogs, the device
// stand-in): a proxy test's manual proxy would otherwise reach a bridge test's server connection.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
