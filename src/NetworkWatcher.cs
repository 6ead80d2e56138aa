/*
 * Keeps a live, read-only collection of usable IPv4 adapters and raises AdapterLost and
 * AdapterAdded as the system reports address changes. The singleton constructor takes a first
 * snapshot from NetworkTools.GetAdapterInfoList and subscribes to
 * NetworkChange.NetworkAddressChanged. On each change the handler diffs a fresh snapshot against
 * the current collection by FullName: adapters that vanished are removed and reported lost at
 * once, while adapters that are new or whose IP changed are handed to a background thread that
 * must first bind a TCP listener on the new address. Only after that bind succeeds is the adapter
 * written into the collection and AdapterAdded raised, and pending check threads are tracked per
 * adapter Name so a newer change can abort an older one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Wellano.Common.Data;
using log4net;

namespace Wellano.Network.Models.Network
{
    public sealed class NetworkWatcher
    {
        /// <summary>
        /// Eagerly created, so the first snapshot and event subscription happen the first time the
        /// class is touched.
        /// </summary>
        public static NetworkWatcher Instance { get; } = new NetworkWatcher();
        /// <summary>
        /// Read-only view over PrivateAvailableAdapters; every change made below shows through it.
        /// </summary>
        public ReadOnlyObservableCollection<NetworkAdapterInformation> AvailableAdapters { get; }
        private BindableObservableCollection<NetworkAdapterInformation> PrivateAvailableAdapters { get; set; }
        /// <summary>
        /// Pending availability-check threads keyed by adapter Name; an entry is removed by the
        /// thread itself on success or when a later change replaces it.
        /// </summary>
        private Dictionary<string, Thread> CheckThreads { get; } = new Dictionary<string, Thread>();

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public event EventHandler<NetworkAdapterInformation> AdapterLost;
        public event EventHandler<NetworkAdapterInformation> AdapterAdded;

        private NetworkWatcher()
        {
            PrivateAvailableAdapters = new BindableObservableCollection<NetworkAdapterInformation>();
            PrivateAvailableAdapters.AddRange(NetworkTools.GetAdapterInfoList());

            AvailableAdapters = new ReadOnlyObservableCollection<NetworkAdapterInformation>(PrivateAvailableAdapters);
            NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
        }

        /// <summary>
        /// Runs on a system notification thread for every address change, holding the watcher's
        /// lock, which a check thread also takes to finish; so its three passes (changed IP,
        /// removed, added) all compare against the collection and CheckThreads as they stand
        /// before any check thread finishes.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            var updatedAdapters = NetworkTools.GetAdapterInfoList().ToList();

            Log.Debug("********************************");
            Log.Debug("Updated Adapters");
            foreach (var adapter in updatedAdapters)
            {
                Log.Debug(adapter.FullName + " - " + adapter.IpAddress);
            }
            Log.Debug("Available Adapters");
            foreach (var adapter in AvailableAdapters)
            {
                Log.Debug(adapter.FullName + " - " + adapter.IpAddress);
            }

            Log.Debug("////////////////////////////////");

            // Adapters We need to check that still exist, but the IP has changed.

            var existingAddressesCheck = AvailableAdapters.Where(item => updatedAdapters.Exists(item2 => item2.FullName == item.FullName))
                .ToList();

            // Only adapters found both before and after (same FullName) are examined here, so a
            // changed IP is seen as lost and re-added rather than as a removal.
            foreach (var existingAdapter in existingAddressesCheck)
            {
                var updatedAdapter = updatedAdapters.FirstOrDefault(x => x.FullName == existingAdapter.FullName);

                // An adapter whose IP has changed keeps its old entry, with the old IP, in the
                // collection until its check thread confirms the new one.
                if (updatedAdapter != null && !updatedAdapter.IpAddress.Equals(existingAdapter.IpAddress))
                {
                    // SentAdapterLost stops a second AdapterLost for the same entry when several
                    // change notifications arrive before the check completes.
                    if (existingAdapter.SentAdapterLost == false)
                    {
                        existingAdapter.SentAdapterLost = true;
                        Log.Debug("AdapterLost: " + existingAdapter.FullName);
                        AdapterLost?.Invoke(this, existingAdapter);
                    }

                    // Any check already running for this adapter is aborted so only the newest
                    // address is tested.
                    var thread = CheckThreads.FirstOrDefault(x => x.Key == updatedAdapter.Name).Value;
                    thread?.Abort();
                    CheckThreads.Remove(updatedAdapter.Name);

                    var newThread = new Thread(CheckNetworkIsActuallyAvailable);
                    CheckThreads.Add(updatedAdapter.Name, newThread );
                    newThread.Start(updatedAdapter);

                }
            }

            // Check for existing adapters that are no longer available
            var threadsToRemove = CheckThreads.Where(x => updatedAdapters.All(y => x.Key != y.Name)).ToList();
            // Checks for adapters whose Name no longer appears are aborted; their dictionary
            // entries stay in place.
            foreach (var thread in threadsToRemove)
            {
                thread.Value.Abort();
            }
            
            // Removed adapters are reported lost even if SentAdapterLost was already set by an
            // earlier IP change.
            var adaptersToRemove =
                AvailableAdapters.Where(item => updatedAdapters.All(item2 => item2.FullName != item.FullName))
                    .ToList();
            
            if (adaptersToRemove.Any())
            {                               
                PrivateAvailableAdapters.RemoveRange(adaptersToRemove);
                adaptersToRemove.ForEach(adapter =>
                {
                    Log.Debug("AdapterLost: " + adapter?.FullName);
                    AdapterLost?.Invoke(this, adapter);
                });
            }
            
            // New adapters have been added
            var addedAdapters = updatedAdapters.Where(item => AvailableAdapters.All(item2 => item2.FullName != item.FullName)).ToList();
            if (addedAdapters.Any())
            {               
                // Added adapters are matched against the collection after removals, so adapters
                // with a changed IP, still present, are not counted again here; each new one goes
                // through the same bind check before AdapterAdded.
                foreach (var adapter in addedAdapters)
                {
                    var thread = CheckThreads.FirstOrDefault(x => x.Key == adapter.Name).Value;
                    thread?.Abort();
                    CheckThreads.Remove(adapter.Name);
                    
                    var newThread = new Thread(CheckNetworkIsActuallyAvailable);
                    CheckThreads.Add(adapter.Name, newThread);
                    newThread.Start(adapter);
                }
            }
        }

        /// <summary>
        /// Runs on its own thread with a NetworkAdapterInformation argument; anything else is
        /// ignored.
        /// </summary>
        private void CheckNetworkIsActuallyAvailable(object parameter)
        {
            var adapter = parameter as NetworkAdapterInformation;

            // Check the address can be bound using a TcpListener
            if (adapter != null)
            {
                // Binding port 5000 on the new address is used as proof that the address is
                // usable, with ReuseAddress set so an existing use of that port does not block the
                // test.
                var endpoint = new IPEndPoint(IPAddress.Parse(adapter.IpAddress), 5000);
                var listener = new TcpListener(endpoint);
                listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);

                var bound = false;
                var attempts = 0;
                // Retries up to 20 times with 250 ms pauses, about 5 seconds in all; if the
                // address never binds, the thread ends silently, with no event and its dictionary
                // entry left in place.
                do
                {
                    try
                    {
                        listener.Start();
                        bound = true;
                    }
                    catch (SocketException)
                    {
                        Thread.Sleep(250);
                        attempts++;
                    }
                }
                while (!bound && attempts < 20);
                if (!bound)
                    return;

                listener.Stop();

                // The lock that the address-change handler holds, so the two threads never use the
                // collection or CheckThreads at once.
                lock (this)
                {
                    // Any entry with the same FullName is replaced, so the new object, with the new
                    // IP and SentAdapterLost false, takes its place and a later loss can be reported
                    // again.
                    var existingAdapter = PrivateAvailableAdapters.FirstOrDefault(x => x.FullName == adapter.FullName);
                    if (existingAdapter != null)
                        PrivateAvailableAdapters.Remove(existingAdapter);

                    PrivateAvailableAdapters.Add(adapter);

                    Log.Debug("AdapterAdded: " + adapter?.FullName);
                    AdapterAdded?.Invoke(this, adapter);

                    // The thread removes its own entry once its work is done.
                    CheckThreads.Remove(adapter.Name);
                }
            }
        }

    }
}
