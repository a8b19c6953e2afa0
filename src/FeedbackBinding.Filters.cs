internal partial class FeedbackBinding
{
    private sealed partial class PredicateCache
    {
        // Threshold fields and change events are for the sensors that are enabled.
        internal bool lo(FeedbackBinding binding)
        {
            return binding.IsEnabled();
        }

        internal bool lp(FeedbackBinding binding)
        {
            return binding.IsEnabled();
        }

        // UpdateEvents compares a fresh reading with the threshold, so it needs both.
        internal bool lq(FeedbackBinding binding)
        {
            return binding.LastValue.HasValue && binding.CanRead();
        }
    }
}
