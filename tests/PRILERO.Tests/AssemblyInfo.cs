// Tests that load the plug-in share the stand-ins' static state, so the collection runs without parallelism.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
