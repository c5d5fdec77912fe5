namespace ObmeNo.Core
{
    /// <summary>
    /// Describes how multiple variable conditions are evaluated.
    /// </summary>
    public enum ConnectorVariableConditionMatch
    {
        /// <summary>
        /// All conditions must match.
        /// </summary>
        All,

        /// <summary>
        /// Any condition can match.
        /// </summary>
        Any,

        /// <summary>
        /// The target shows only if its conditions hold: the same as <see cref="All"/>.
        /// </summary>
        OnlyIf = All,
    }
}
