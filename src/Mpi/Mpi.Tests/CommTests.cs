/*
 * xUnit tests for Comm messaging inside the "Four" environment, whose World comm has four ranks.
 * Each test gives TestGroup.Run a lambda that runs once per rank. The lambda takes that rank's
 * comms dictionary and uses the "World" comm. Branching on Rank gives ranks the sender or receiver
 * role, while every rank takes part in the collective calls. Assertions run in each rank, so every
 * rank checks its own result.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Mpi.Tests
{
    public class CommTests
    {
        [Fact]
        public void SendAndReceiveByTagAnyTagAndTimeout()
        {
            // Rank 1 sends and rank 0 receives, so the blocking calls only complete if both ranks
            // run the lambda at the same time.
            TestGroup.Run("Four", comms =>
            {
                Comm world = comms["World"];
                if (world.Rank == 1)
                {
                    world.Send<int>(0, "answer", 42);
                    world.Send<string>(0, "any", "tagged");
                }
                if (world.Rank == 0)
                {
                    Assert.Equal(42, world.Receive<int>(1, "answer"));
                    // The message sent under the tag "any" matches AnyTag because it is the only
                    // message left from rank 1 after "answer" was consumed.
                    Assert.Equal("tagged", world.Receive<string>(1, Constants.AnyTag));
                    // Rank 2 never sends on "nobody", so the receive is expected to throw when its
                    // 200 ms wait runs out.
                    Assert.Throws<TimeoutException>(
                        () => world.Receive<int>(2, "nobody", TimeSpan.FromMilliseconds(200)));
                }
            });
        }

        [Fact]
        public void ReceiveFromGivenRankAfterAnySourceReceivesOnTheSameTag()
        {
            TestGroup.Run("Four", comms =>
            {
                Comm world = comms["World"];
                TimeSpan timeout = TimeSpan.FromSeconds(10);
                if (world.Rank == 0)
                {
                    string first = world.Receive<string>(Constants.AnySource, "t", timeout);
                    string second = world.Receive<string>(Constants.AnySource, "t", timeout);
                    Assert.Equal("from 1, from 2", string.Join(", ", new[] { first, second }.OrderBy(s => s)));
                }
                else if (world.Rank < 3)
                {
                    world.Send<string>(0, "t", "from " + world.Rank, timeout);
                }
                // Rank 1 sends "again" only after the barrier, and rank 0 reaches the barrier only
                // after both AnySource receives. This keeps "again" from being taken by one of
                // those receives.
                world.Barrier(timeout);
                if (world.Rank == 1)
                {
                    world.Send<string>(0, "t", "again", timeout);
                }
                if (world.Rank == 0)
                {
                    Assert.Equal("again", world.Receive<string>(1, "t", timeout));
                }
            });
        }

        [Fact]
        public void BeginAndEndSendAndReceive()
        {
            TestGroup.Run("Four", comms =>
            {
                Comm world = comms["World"];
                if (world.Rank == 1)
                {
                    // Null callback and null state; EndSend waits for the send to finish.
                    world.EndSend<int>(world.BeginSend<int>(0, "async", 7, null, null));
                }
                if (world.Rank == 0)
                {
                    IAsyncResult receive = world.BeginReceive<int>(1, "async", null, null);
                    Assert.Equal(7, world.EndReceive<int>(receive));
                    // A Task that did not come from BeginReceive is expected to be rejected with
                    // ArgumentException.
                    Assert.Throws<ArgumentException>(() => world.EndReceive<int>(Task.FromResult(7)));
                }
            });
        }

        [Fact]
        public void NoRankLeavesTheBarrierBeforeTheLastArrives()
        {
            // The ranks share this counter through the closure, so Interlocked and Volatile keep
            // the updates and reads consistent across threads.
            int arrived = 0;
            TestGroup.Run("Four", comms =>
            {
                Comm world = comms["World"];
                if (world.Rank == 3)
                {
                    // The delay makes ranks 0 to 2 wait at the barrier. If any rank left early, it
                    // would read arrived below 4.
                    Thread.Sleep(500);
                }
                Interlocked.Increment(ref arrived);
                world.Barrier();
                Assert.Equal(4, Volatile.Read(ref arrived));
            });
        }

        [Fact]
        public void BroadcastFromRootOtherThanZero()
        {
            TestGroup.Run("Four", comms =>
            {
                Comm world = comms["World"];
                // Only root 2 starts with the value. The other ranks pass null and get "news" back
                // through ref.
                string value = (world.Rank == 2) ? "news" : null;
                world.Broadcast<string>(2, ref value);
                Assert.Equal("news", value);
            });
        }

        [Fact]
        public void ScatterFromOneRootAndGatherToAnother()
        {
            TestGroup.Run("Four", comms =>
            {
                Comm world = comms["World"];
                // Only root 1 supplies the array, and rank i receives element i. For example, rank
                // 2 gets 12.
                int element = world.Scatter<int>(1, (world.Rank == 1) ? new[] { 10, 11, 12, 13 } : null);
                Assert.Equal(10 + world.Rank, element);

                // Root 3 gets the values ordered by rank: 0→20, 1→22, 2→24, 3→26. The other ranks
                // get null.
                int[] gathered = world.Gather<int>(3, element * 2);
                if (world.Rank == 3)
                {
                    Assert.Equal(new[] { 20, 22, 24, 26 }, gathered);
                }
                else
                {
                    Assert.Null(gathered);
                }
            });
        }

        [Fact]
        public void AllGatherAndAllToAll()
        {
            TestGroup.Run("Four", comms =>
            {
                Comm world = comms["World"];
                Assert.Equal(new[] { 0, 10, 20, 30 }, world.AllGather<int>(world.Rank * 10));

                int[] send = new int[world.Size];
                for (int i = 0; i < send.Length; i++)
                {
                    // Slot i is meant for rank i. For example, rank 2 sends {20, 21, 22, 23}.
                    send[i] = world.Rank * 10 + i;
                }
                int[] received = world.AllToAll<int>(send);
                for (int j = 0; j < received.Length; j++)
                {
                    // Slot j holds what rank j sent to this rank. For example, rank 2 receives {2,
                    // 12, 22, 32}.
                    Assert.Equal(j * 10 + world.Rank, received[j]);
                }
            });
        }

        [Fact]
        public void ReduceValueToRootOtherThanZero()
        {
            TestGroup.Run("Four", comms =>
            {
                Comm world = comms["World"];
                // The ranks contribute 1 to 4. Root 2 gets 10, and the other ranks are expected to
                // get default 0.
                int sum = world.Reduce<int>(2, world.Rank + 1, (left, right) => left + right);
                Assert.Equal((world.Rank == 2) ? 1 + 2 + 3 + 4 : 0, sum);
            });
        }

        [Fact]
        public void RootOutsideTheCommAndVectorOfWrongLengthAreRejected()
        {
            TestGroup.Run("Four", comms =>
            {
                Comm world = comms["World"];
                int value = 1;
                // Valid roots are 0 to Size-1, so Size (4) is out of range.
                Assert.Throws<ArgumentException>(() => world.Broadcast<int>(world.Size, ref value));
                // AllToAll needs one element per rank, so 3 elements for 4 ranks is rejected.
                Assert.Throws<ArgumentException>(() => world.AllToAll<int>(new int[world.Size - 1]));
            });
        }
    }
}
