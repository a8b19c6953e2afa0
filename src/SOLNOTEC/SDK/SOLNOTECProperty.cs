namespace SOLNOTEC.SDK
{
    public abstract class SOLNOTECPropertyBase
    {
        public abstract object boxedValue { get; }
    }

    /// <summary>A value the host shows; setting it tells the host.</summary>
    public class SOLNOTECProperty<T> : SOLNOTECPropertyBase
    {
        private readonly ICPLLCOwner owner;
        private readonly string key;
        private T value;

        public SOLNOTECProperty(ICPLLCOwner owner, string key, object minimum, object maximum, object step, string units, bool isReadOnly, bool isRequired, bool isSecret, string group, string description, string format, string hint, string label)
        {
            this.owner = owner;
            this.key = key;
        }

        public T Value
        {
            get { return value; }
            set
            {
                this.value = value;
                owner.Entity?.RaiseValueChangedEvent(key);
            }
        }

        public override object boxedValue
        {
            get { return value; }
        }
    }
}
