using System;

namespace SOLNOTEC.SDK
{
    /// <summary>An event of an owner that the host can act on.</summary>
    public class SOLNOTECEvent
    {
        protected readonly ICPLLCOwner owner;
        protected readonly string name;

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public SOLNOTECEvent(ICPLLCOwner owner, string name, string label)
        {
            this.owner = owner;
            this.name = name;
            owner.Events[name] = this;
        }

        internal void raise()
        {
            owner.Entity?.RaiseEntityEvent(name);
        }

        public static void Remove(ICPLLCOwner owner, string name)
        {
            owner.Events.Remove(name);
        }
    }

    /// <summary>
    /// Watches a condition: its own event fires when the condition turns true, the change event
    /// whenever it changes from a known state.
    /// </summary>
    public class SOLNOTECChangeEvent : SOLNOTECEvent
    {
        private readonly SOLNOTECEvent changed;
        private bool? last;

        public SOLNOTECChangeEvent(ICPLLCOwner owner, string name, string label, string changeName, string changeLabel) : base(owner, name, label)
        {
            changed = new SOLNOTECEvent(owner, changeName, changeLabel);
        }

        public void Update(bool value)
        {
            try
            {
                bool? before = last;
                last = value;
                onConsole?.Invoke("Update " + name + " " + before + " => " + value);

                if (before != null && before != value)
                    changed.raise();

                if (value && before != true)
                    raise();
            }
            catch (Exception e)
            {
                onException?.Invoke("Update " + name, e);
            }
        }

        /// <summary>Forgets the last state, so the next Update counts as the first.</summary>
        public void Reset()
        {
            last = null;
        }
    }
}
