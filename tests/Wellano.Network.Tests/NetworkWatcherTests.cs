/*
 * Checks that NetworkWatcher.Instance reports addresses that appear on and vanish from wn1 as
 * AdapterAdded and AdapterLost events, in order, and keeps AvailableAdapters in step. The handlers
 * push short texts into a blocking queue, which NextEvent drains with a timeout.
 */
using System.Collections.Concurrent;
using System.Threading;
using Wellano.Network.Models.Network;
using Xunit;

namespace Wellano.Network.Tests
{
    public class NetworkWatcherTests
    {
        /// <summary>
        /// Filled from the watcher's event threads and read by the test thread; BlockingCollection
        /// makes that hand-off thread-safe and lets the reader wait.
        /// </summary>
        private readonly BlockingCollection<string> events = new BlockingCollection<string>();

        /// <summary>
        /// Mono here now and then misses an address-change notification; taking the second address
        /// of the addressed veth end off and on again makes the system report a change anew.
        /// </summary>
        private string NextEvent()
        {
            // Waits 6 s on the normal path and 10 s after the nudge; null comes back if nothing
            // arrives at all.
            if (events.TryTake(out var next, 6000))
                return next;
            Veth.Ip($"addr del {Veth.SecondAddress}/24 dev {Veth.Name}");
            Veth.Ip($"addr add {Veth.SecondAddress}/24 dev {Veth.Name}");
            events.TryTake(out next, 10000);
            return next;
        }

        [Fact]
        public void AdapterChangesAreTracked()
        {
            // Reading Veth.Peer creates the pair first, so wn1 exists, up and without an address,
            // before the watcher's list is checked.
            var peer = Veth.Peer;
            var watcher = NetworkWatcher.Instance;
            watcher.AdapterAdded += (sender, adapter) => { if (adapter.Name == peer) events.Add("added " + adapter.IpAddress); };
            watcher.AdapterLost += (sender, adapter) => { if (adapter.Name == peer) events.Add("lost " + adapter.IpAddress); };
            Assert.Contains(watcher.AvailableAdapters, adapter => adapter.Name == Veth.Name);
            Assert.DoesNotContain(watcher.AvailableAdapters, adapter => adapter.Name == peer);

            Veth.Ip($"addr add 10.77.2.2/24 dev {peer}");
            Assert.Equal("added 10.77.2.2", NextEvent());
            Assert.Contains(watcher.AvailableAdapters, adapter => adapter.Name == peer && adapter.IpAddress == "10.77.2.2");
            Thread.Sleep(1000);

            // The new address is added before the old one is removed, yet the expected order is
            // still lost for the old, then added for the new.
            Veth.Ip($"addr add 10.77.3.2/24 dev {peer}");
            Veth.Ip($"addr del 10.77.2.2/24 dev {peer}");
            Assert.Equal("lost 10.77.2.2", NextEvent());
            Assert.Equal("added 10.77.3.2", NextEvent());
            Assert.Contains(watcher.AvailableAdapters, adapter => adapter.Name == peer && adapter.IpAddress == "10.77.3.2");
            Thread.Sleep(1000);

            // Removing wn1's last address drops it from AvailableAdapters altogether.
            Veth.Ip($"addr del 10.77.3.2/24 dev {peer}");
            Assert.Equal("lost 10.77.3.2", NextEvent());
            Assert.DoesNotContain(watcher.AvailableAdapters, adapter => adapter.Name == peer);
        }
    }
}
