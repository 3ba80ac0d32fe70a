namespace Install.Bootstrapper
{
    /// <summary>
    /// The engine operation in progress (or last completed).
    /// </summary>
    public enum Phase
    {
        None,
        Detect,
        Plan,
        Apply,
        /// <summary>
        /// ApplyInstall has the same value as Apply, so the two are equal in every comparison.
        /// </summary>
        ApplyInstall = Apply
    }
}
