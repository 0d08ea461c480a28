/*
 * xUnit tests of the generic disk queue holding UTF-8 strings, each test working in its own folder
 * under a fresh temporary root. They check order, resumption by a new instance on the same path,
 * missing or failing converters, recovery from bytes overwritten in the segment file, spill across
 * segments and concurrent pulls.
 */
using System.Collections.Concurrent;
using System.Text;
using Xunit;

namespace DiskQueue.Tests
{
    public class DiskQueueTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so every test gets its own Guid-named root, which
        /// Dispose deletes recursively.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "diskqueue-tests-" + Guid.NewGuid());

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        /// <summary>
        /// An absolute path stays absolute under the library's "cache" folder.
        /// </summary>
        private DiskQueue<string> NewQueue(string path)
        {
            var queue = new DiskQueue<string>(path);
            queue.RegistObjType(item => Encoding.UTF8.GetBytes(item), byts => Encoding.UTF8.GetString(byts));
            return queue;
        }

        /// <summary>
        /// Single throws unless the folder holds exactly one *.cache file, so this only suits
        /// queues whose records still sit in one segment; bytes are overwritten in place.
        /// </summary>
        private static void OverwriteSegment(string path, long offset, byte[] byts)
        {
            using (var stream = new FileStream(Directory.GetFiles(path, "*.cache").Single(), FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                stream.Position = offset;
                stream.Write(byts);
            }
        }

        [Fact]
        public void PullReturnsItemsInPushOrder()
        {
            var queue = NewQueue(Path.Combine(root, "fifo"));
            foreach (var item in new[] { "a", "b", "c" })
            {
                Assert.True(queue.Push(item));
            }
            // Pull returns at most the requested count, fewer when the queue runs short, and an
            // empty list once drained.
            Assert.Equal(new[] { "a", "b" }, queue.Pull(2));
            Assert.Equal(new[] { "c" }, queue.Pull(5));
            Assert.Empty(queue.Pull(5));
        }

        [Fact]
        public void RestartedQueueGoesOnFromSavedReadOffset()
        {
            var path = Path.Combine(root, "restart");
            var first = NewQueue(path);
            foreach (var item in new[] { "a", "b", "c", "d" })
            {
                first.Push(item);
            }
            Assert.Equal(new[] { "a", "b" }, first.Pull(2));

            // A second instance on the same path skips "a" and "b", so the read position is kept
            // on disk.
            Assert.Equal(new[] { "c", "d" }, NewQueue(path).Pull(10));

            // Acknowledging records rewrites the first segment after the second was last written.
            var segments = Path.Combine(root, "restart-segments");
            var items = Enumerable.Range(0, 150).Select(i => i + new string('x', 100000)).ToList();
            var before = NewQueue(segments);
            items.ForEach(item => before.Push(item));
            Thread.Sleep(100);
            // 150 items of about 100 KB span several segments; the later instance must start at
            // item 10 and still reach the later segments.
            Assert.Equal(items.Take(10), before.Pull(10));
            Assert.Equal(items.Skip(10), NewQueue(segments).Pull(1000));
        }

        [Fact]
        public void PullKeepsRecordsItCannotDeserialise()
        {
            var queue = new DiskQueue<string>(Path.Combine(root, "deseria"));
            queue.RegistObjType(item => Encoding.UTF8.GetBytes(item), null);
            queue.Push("a");
            queue.Push("b");
            // With a null deserialiser Pull yields nothing, yet the records stay, as the pulls
            // below still find them.
            Assert.Empty(queue.Pull(2));

            var calls = 0;
            // This deserialiser throws on its first call only; the exception escapes Pull and
            // leaves the records unread, so the next Pull returns both.
            queue.RegistObjType(item => Encoding.UTF8.GetBytes(item), byts => calls++ == 0 ? throw new InvalidDataException() : Encoding.UTF8.GetString(byts));
            Assert.Throws<InvalidDataException>(() => queue.Pull(2));
            Assert.Equal(new[] { "a", "b" }, queue.Pull(2));
        }

        [Fact]
        public void PushWithoutSerialiserFailsAndLogsError()
        {
            var errors = new ConcurrentQueue<object>();
            Log.LogErrorHander handler = msg => errors.Enqueue(msg);
            Log.OnError += handler;
            try
            {
                Assert.False(new DiskQueue<string>(Path.Combine(root, "noseria")).Push("a"));
            }
            finally
            {
                // The event is static, so the handler is removed even on failure, keeping other
                // tests' messages out of this list.
                Log.OnError -= handler;
            }
            Assert.Contains(errors, msg => msg.ToString()!.Contains("noseria") && msg.ToString()!.Contains("seria method is not init"));
        }

        [Fact]
        public void BrokenRecordStartMovesSegmentToErrFolder()
        {
            var path = Path.Combine(root, "broken");
            var queue = NewQueue(path);
            queue.Push("hello");
            queue.Push("world");
            // first record: 1000 + 4 magic + 4 status + 4 length + 5 payload + 8 checksum
            OverwriteSegment(path, 1025, new byte[4]);

            // Zeroing the second record's first four bytes still lets "hello" through; the broken
            // start then moves the segment file to the sibling folder path + ".err", leaving the
            // queue folder empty.
            Assert.Equal(new[] { "hello" }, queue.Pull(5));
            Assert.Empty(Directory.GetFiles(path));
            Assert.Single(Directory.GetFiles(path + ".err", "*.cache"));
        }

        [Fact]
        public void DamagedPayloadIsNotReturned()
        {
            var path = Path.Combine(root, "crc");
            var queue = NewQueue(path);
            queue.Push("hello");
            queue.Push("world");
            // Offset 1012 = 1000 + 4 + 4 + 4 is the first payload byte, so "hello" becomes "Jello"
            // and its checksum no longer matches.
            OverwriteSegment(path, 1012, Encoding.ASCII.GetBytes("J"));

            // The damaged record takes no slot of the count.
            Assert.Equal(new[] { "world" }, queue.Pull(1));
        }

        [Fact]
        public void NoItemIsLostAcrossFullSegments()
        {
            var path = Path.Combine(root, "segments");
            var queue = NewQueue(path);
            var items = Enumerable.Range(0, 400).Select(i => i + new string('x', 100000)).ToList();
            items.ForEach(item => Assert.True(queue.Push(item)));
            Assert.NotEmpty(Directory.GetFiles(path, "*.zp"));

            Assert.Equal(items, queue.Pull(1000));
            // A single 10 MiB item is refused, Push returning false.
            Assert.False(queue.Push(new string('x', 10 * 1024 * 1024)));
        }

        [Fact]
        public void ConcurrentPullsReturnEachItemOnce()
        {
            var queue = NewQueue(Path.Combine(root, "threads"));
            var items = Enumerable.Range(0, 3000).Select(i => i.ToString()).ToList();
            items.ForEach(item => queue.Push(item));

            var pulled = new ConcurrentBag<string>();
            // Four threads pull batches of three until each gets an empty batch; equal sorted
            // lists show all 3000 items returned once, none lost or repeated.
            var threads = Enumerable.Range(0, 4).Select(_ => new Thread(() =>
            {
                List<string> batch;
                while ((batch = queue.Pull(3)).Count > 0)
                {
                    batch.ForEach(pulled.Add);
                }
            })).ToList();
            threads.ForEach(thread => thread.Start());
            threads.ForEach(thread => thread.Join());

            Assert.Equal(items.OrderBy(item => item), pulled.OrderBy(item => item));
        }
    }
}
