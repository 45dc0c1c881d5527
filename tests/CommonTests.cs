/*
 * xUnit tests of the shared utilities. They cover the DataContractSerializer wrapper's round trip,
 * its null and empty-stream cases, and its fallback to streams written by BinarySerializer. They
 * also check that CultureBlock switches to the invariant culture and back, the unit FormatByteSize
 * chooses, and the order and threading of StaDedicatedThreadTaskScheduler.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rendario.Applications.Common.Utils;
using RENDARIO.Applications.Common.Utils;
using Xunit;
using DataContractSerializer = RENDARIO.Applications.Common.Utils.DataContractSerializer;

namespace Rendario.Common.Utils.Tests
{
    [Serializable]
    public class Sample
    {
        public string Name;
        public double Value;
    }

    public class CommonTests
    {
        [Fact]
        public void DataContractSerializerRoundTrips()
        {
            var stream = new MemoryStream();
            DataContractSerializer.Serialize(stream, new Sample { Name = "stage", Value = 1.5 });
            // Rewinds the stream so Deserialize reads what was just written; left at the end, it
            // would find nothing.
            stream.Position = 0;

            Sample copy = DataContractSerializer.Deserialize<Sample>(stream);

            Assert.Equal("stage", copy.Name);
            Assert.Equal(1.5, copy.Value);
            // Serializing null must throw, while an empty stream must deserialize to null rather
            // than throw.
            Assert.Throws<ArgumentNullException>(() => DataContractSerializer.Serialize(stream, null));
            Assert.Null(DataContractSerializer.Deserialize<Sample>(new MemoryStream()));
        }

        [Fact]
        public void DeserializeWithBinaryFallbackReadsABinarySerializerStream()
        {
            var stream = new MemoryStream();
#pragma warning disable CS0618
            BinarySerializer.Serialize(stream, new Sample { Name = "old", Value = 2 });
#pragma warning restore CS0618
            stream.Position = 0;

            Sample copy = DataContractSerializer.DeserializeWithBinaryFallback<Sample>(stream);

            Assert.Equal("old", copy.Name);
        }

        [Fact]
        public void CultureBlockSwitchesToInvariantAndBack()
        {
            CultureInfo before = Thread.CurrentThread.CurrentCulture;
            // The culture is set to de-DE first so the switch to invariant and back can be
            // observed; finally restores the original so later tests on this thread are not
            // affected.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // Inside the block the culture must be the InvariantCulture instance itself, and
                // disposing the block must bring de-DE back.
                using (CultureBlock.UseInvariantCulture())
                {
                    Assert.Same(CultureInfo.InvariantCulture, Thread.CurrentThread.CurrentCulture);
                }
                Assert.Equal("de-DE", Thread.CurrentThread.CurrentCulture.Name);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = before;
            }
        }

        /// <summary>
        /// 1023 stays in bytes; 1536 is 1.5 × 1024, giving 1.5 KB; 5L &lt;&lt; 30 is 5 × 1024³,
        /// giving 5 GB; 3L &lt;&lt; 40 is 3 × 1024⁴, giving 3 TB. The invariant culture fixes the
        /// decimal separator as a point.
        /// </summary>
        [Theory]
        [InlineData(1023L, "1023 B")]
        [InlineData(1536L, "1.5 KB")]
        [InlineData(5L << 30, "5 GB")]
        [InlineData(3L << 40, "3 TB")]
        public void FormatByteSizePicksTheLargestWholeUnit(long size, string expected)
        {
            using (CultureBlock.UseInvariantCulture())
            {
                Assert.Equal(expected, Formatters.FormatByteSize(size));
            }
        }

        [Fact]
        public async Task StaSchedulerRunsQueuedTasksInOrderOnOneStaThread()
        {
            // List is not thread-safe, so this only works if the scheduler runs the tasks one at a
            // time, which the assertions below check.
            var runs = new List<Tuple<int, int, ApartmentState>>();
            using (var scheduler = new StaDedicatedThreadTaskScheduler())
            {
                // Queues tasks 0 to 4 on the scheduler; each records its index, its thread id and
                // its apartment state.
                Task[] tasks = Enumerable.Range(0, 5).Select(i => Task.Factory.StartNew(
                    () => runs.Add(Tuple.Create(i, Thread.CurrentThread.ManagedThreadId, Thread.CurrentThread.GetApartmentState())),
                    CancellationToken.None, TaskCreationOptions.None, scheduler)).ToArray();
                await Task.WhenAll(tasks);
            }

            // The tasks must have run in queue order, all on one thread, that thread must differ
            // from the test's thread, and it must be STA.
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, runs.Select(r => r.Item1));
            Assert.Single(runs.Select(r => r.Item2).Distinct());
            Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, runs[0].Item2);
            Assert.All(runs, r => Assert.Equal(ApartmentState.STA, r.Item3));
        }
    }
}
