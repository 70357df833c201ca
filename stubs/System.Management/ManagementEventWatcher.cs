// Stand-in for WMI (System.Management), which Mono leaves unimplemented: the event watcher polls
// the disk inventory (see Inventory.cs) every WithinInterval of its query and raises EventArrived
// when the set of disks changes.
using System;
using System.Threading;

namespace System.Management
{
    public class EventQuery
    {
    }

    public class WqlEventQuery : EventQuery
    {
        private readonly TimeSpan withinInterval;

        public WqlEventQuery(string eventClassName, TimeSpan withinInterval, string condition)
        {
            this.withinInterval = withinInterval;
        }

        public TimeSpan WithinInterval
        {
            get { return withinInterval; }
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs()
        {
        }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher
    {
        private readonly TimeSpan interval;
        private Timer timer;
        private string lastDisks;

        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(EventQuery query)
        {
            interval = ((WqlEventQuery)query).WithinInterval;
        }

        public void Start()
        {
            lastDisks = Inventory.Identity(Inventory.Read());
            timer = new Timer(Poll, null, interval, Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }
        }

        /// <summary>One poll at a time: the next is armed once this one, and its handler, are done.</summary>
        private void Poll(object state)
        {
            try
            {
                string disks = Inventory.Identity(Inventory.Read());
                EventArrivedEventHandler handler = EventArrived;
                if (disks != lastDisks && handler != null)
                {
                    lastDisks = disks;
                    handler(this, new EventArrivedEventArgs());
                }
            }
            catch (ManagementException)
            {
            }
            Timer current = timer;
            if (current != null)
            {
                current.Change(interval, Timeout.InfiniteTimeSpan);
            }
        }
    }
}
