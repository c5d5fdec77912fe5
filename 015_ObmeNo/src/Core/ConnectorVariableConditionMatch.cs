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
    }
}
