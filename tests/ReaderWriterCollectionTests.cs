using Xunit;
using Newtonsoft.Json;
using Obmevia;
using Obmevia.Json;

namespace Tests
{
    public class ReaderWriterCollectionTests
    {
        [Fact]
        public void Views_ReadWriteAndUpgrade()
        {
            var c = new ReaderWriterCollection<int>(new[] { 1, 2 });
            using (var r = c.GetReader())
            using (var nested = c.GetReader())
                Assert.Equal((2, true, false), (r.Count, r.Contains(2), nested.Contains(3)));

            using (var w = c.GetWriter())
            {
                w.AddRange(new[] { 3, 4 });
                Assert.True(w.Remove(1));
                Assert.False(w.Remove(9));
                using (var r = c.GetReader())
                    Assert.Equal(new[] { 2, 3, 4 }, r);
            }

            c.WithUpgradeable(u =>
            {
                Assert.Equal(3, u.Count);
                using (var w = u.Upgrade())
                    w.Clear();
                Assert.Empty(u);
            });
            c.WithWriter(w => w.Add(5));
            Assert.Equal(1, c.WithReader(r => r.Count));
            var seen = new List<int>();
            c.WithReader(r => seen.AddRange(r));
            Assert.Equal(new[] { 5 }, seen);
            Assert.Equal(new[] { 7, 8 }, new List<int> { 7, 8 }.ToReaderWriter().ToList());
            Assert.Throws<ArgumentNullException>(() => c.WithReader((Action<IReadonlyCollection<int>>)null));
            Assert.Throws<ArgumentNullException>(() => ((IReadWriteCollection<int>)null).WithWriter(w => { }));
        }

        [Fact]
        public void Writer_WaitsForReadersOnOtherThreads()
        {
            var c = new ReaderWriterCollection<int>();
            Task writer;
            using (c.GetReader())
            {
                var other = Task.Run(() => c.WithReader(r => r.Count));
                Assert.True(SpinWait.SpinUntil(() => other.IsCompleted, 5000));
                writer = Task.Run(() => c.WithWriter(w => w.Add(1)));
                Assert.False(SpinWait.SpinUntil(() => writer.IsCompleted, 100));
                Assert.Equal(0, c.WithReader(r => r.Count));
            }

            Assert.True(SpinWait.SpinUntil(() => writer.IsCompleted, 5000));
            Assert.Equal(new[] { 1 }, c.ToList());
        }

        [Fact]
        public void Json_RoundTripsAsArray()
        {
            var c = new ReaderWriterCollection<string>(new[] { "a", "b" });
            Assert.Equal("[\"a\",\"b\"]", JsonConvert.SerializeObject(c));
            Assert.Equal(new[] { "a", "b" }, JsonConvert.DeserializeObject<ReaderWriterCollection<string>>("[\"a\",\"b\"]").ToList());
            Assert.Equal("[\"a\",\"b\"]", JsonSerialization.ToString(c));
            Assert.Equal(new[] { "x" }, JsonSerialization.FromString<ReaderWriterCollection<string>>("['x']").ToList());
        }
    }
}
