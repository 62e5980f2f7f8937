using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObleMex.Rfid.AsciiProtocol.Transports;

namespace ObleMex.Rfid.AsciiProtocol.Platforms
{
    /// <summary>
    /// Keeps the transports of one physical kind by Id; a subclass watches the platform and reports
    /// them through Added and Removed.
    /// </summary>
    public abstract class AsciiTransportEnumerator<T> : IAsciiTransportEnumerator2 where T : AsciiTransport
    {
        private readonly Dictionary<string, T> transports = new Dictionary<string, T>();
        private readonly HashSet<string> availableIds = new HashSet<string>();
        private Action<IAsciiTransport> changeAnnouncer;
        private EnumerationState state;
        private bool suspended;

        protected AsciiTransportEnumerator(PhysicalTransport physical)
        {
            Physical = physical;
        }

        public event EventHandler StateChanged;

        public PhysicalTransport Physical { get; private set; }

        public bool CanShowAddNew { get; protected set; }

        public EnumerationState State
        {
            get { return state; }
            private set
            {
                if (state != value)
                {
                    state = value;
                    StateChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Also given to every transport, which holds it weakly; this enumerator keeps it alive.
        /// </summary>
        public Action<IAsciiTransport> ChangeAnnouncer
        {
            get { return changeAnnouncer; }
            set
            {
                lock (transports)
                {
                    changeAnnouncer = value;
                    foreach (var transport in transports.Values)
                    { transport.ChangeAnnouncer = value; }
                }
            }
        }

        private bool IsWatching { get { return State == EnumerationState.Started || State == EnumerationState.EnumerationCompleted; } }

        public virtual void ShowAddNew()
        { }

        public void Start()
        {
            if (!IsWatching)
            {
                State = EnumerationState.Started;
                StartWatching(false);
            }
        }

        public void Stop()
        {
            if (IsWatching)
            {
                State = EnumerationState.Stopping;
                StopWatching(false);
                State = EnumerationState.Stopped;
            }
        }

        /// <summary>
        /// Brings the list up to date, then lists the transports present.
        /// </summary>
        public async Task<IEnumerable<IAsciiTransport>> ListAsciiTransportsAsync()
        {
            await EnumerateExisting();
            if (State == EnumerationState.Started)
            { State = EnumerationState.EnumerationCompleted; }

            lock (transports)
            { return availableIds.Select(id => (IAsciiTransport)transports[id]).ToList(); }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected abstract void StartWatching(bool resumed);

        /// <summary>
        /// Returns true once watching has stopped.
        /// </summary>
        protected abstract bool StopWatching(bool suspended);

        /// <summary>
        /// Reports through Added and Removed the transports present now.
        /// </summary>
        protected abstract Task EnumerateExisting();

        protected void SuspendWatching()
        {
            if (IsWatching && !suspended)
            {
                suspended = true;
                StopWatching(true);
            }
        }

        protected void ResumeWatching()
        {
            if (suspended)
            {
                suspended = false;
                StartWatching(true);
            }
        }

        /// <summary>
        /// A copy, so callers may add and remove while they go through it.
        /// </summary>
        protected IEnumerable<string> KnownAvailableIds()
        {
            lock (transports)
            { return availableIds.ToList(); }
        }

        /// <summary>
        /// A transport with a known Id is merged into the one already held.
        /// </summary>
        protected void Added(T transport)
        {
            T known;
            lock (transports)
            {
                if (transports.TryGetValue(transport.Id, out known))
                { known.Merge(transport); }
                else
                {
                    known = transport;
                    known.ChangeAnnouncer = changeAnnouncer;
                    transports.Add(known.Id, known);
                }
                availableIds.Add(known.Id);
            }
            known.Added();
        }

        protected void Removed(string id)
        {
            T known;
            lock (transports)
            {
                if (!availableIds.Remove(id))
                { return; }
                known = transports[id];
            }
            known.Removed();
        }

        protected virtual void Dispose(bool disposing)
        {
            State = EnumerationState.Aborted;
        }
    }
}
