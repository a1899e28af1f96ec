using System;
using System.Threading.Tasks;
using Xunit;

// The hosts of the test environments share their ports, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mpi.Tests
{
    static class TestGroup
    {
        /// <summary>
        /// Runs the processor on every served host of the configured environment, failing
        /// instead of hanging when the ranks don't finish.
        /// </summary>
        public static void Run(string environment, Processor processor)
        {
            Task run = Task.Run(() => ProcessorGroup.Process(environment, processor));
            // The limit turns a deadlock between ranks into a failure. The task is not stopped
            // when the wait fails.
            Assert.True(run.Wait(TimeSpan.FromSeconds(60)), "the processors did not finish");
        }
    }
}
