namespace ObmeNo.Core
{
    /// <summary>
    /// Represents supported comparison operators for a connector variable column.
    /// </summary>
    public enum ConnectorVariableConditionOperator
    {
        /// <summary>
        /// Indicates that a variable's source column value must equal one of the specified values.
        /// </summary>
        Equals,

        /// <summary>
        /// Indicates that a variable's source column value must not equal one of the specified values.
        /// </summary>
        NotEquals,

        /// <summary>
        /// The same as <see cref="Equals"/>; the default of <see cref="VisibleIfAttribute.Operator"/>.
        /// </summary>
        EqualTo = Equals,
    }
}
