/*
 * Tests how Environment reads named configurations and how runs follow from them. "Four" is
 * expected to give four hosts in rank order, with the odd-indexed hosts also in an "Odd" comm. A
 * run must work twice in a row, and "Split" runs the processor for only one host.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace Mpi.Tests
{
    public class EnvironmentTests
    {
        [Fact]
        public void RanksFollowTheHostOrderInEachComm()
        {
            using (Environment environment = new Environment("Four"))
            {
                int index = 0;
                // Hosts are enumerated in order, so a host's position is expected to equal its
                // World rank.
                foreach (Host host in environment.ServiceHosts)
                {
                    IDictionary<string, Comm> comms = environment.Comms(host);
                    Assert.Equal(index, comms["World"].Rank);
                    Assert.Equal(4, comms["World"].Size);
                    Assert.Equal(index % 2 == 1, comms.ContainsKey("Odd"));
                    if (index % 2 == 1)
                    {
                        // Hosts 1 and 3 form "Odd", so host 3 has Odd rank 3/2 = 1.
                        Assert.Equal(index / 2, comms["Odd"].Rank);
                        Assert.Equal(2, comms["Odd"].Size);
                    }
                    index++;
                }
                Assert.Equal(4, index);
            }
            Assert.Throws<ArgumentException>(() => new Environment("Nowhere"));
        }

        [Fact]
        public void ProcessorRunsOnceForEveryServedHostAndTheEnvironmentRunsAgain()
        {
            // The second round checks that the hosts can be set up again after the first run has
            // finished.
            for (int round = 0; round < 2; round++)
            {
                int runs = 0;
                int rankSum = 0;
                TestGroup.Run("Four", comms =>
                {
                    Interlocked.Increment(ref runs);
                    Interlocked.Add(ref rankSum, comms["World"].Rank);
                });
                Assert.Equal(4, runs);
                Assert.Equal(0 + 1 + 2 + 3, rankSum);
            }

            List<Comm> served = new List<Comm>();
            // Only one host runs here: rank 0 of a World that has two ranks.
            TestGroup.Run("Split", comms => { lock (served) { served.Add(comms["World"]); } });
            Assert.Single(served);
            Assert.Equal(0, served[0].Rank);
            Assert.Equal(2, served[0].Size);
        }
    }
}
