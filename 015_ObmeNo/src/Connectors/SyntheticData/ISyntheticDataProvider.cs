namespace ObmeNo.Connectors.SyntheticData
{
    /// <summary>
    /// Implementations pair each generated item with the identifier that later looks it up; both
    /// come from one Create call.
    /// </summary>
    internal interface ISyntheticDataProvider<T>
    {
        /// <summary>
        /// Generates a random item and returns the identifier used to look it up.
        /// </summary>
        (T item, string identifier) Create();

        /// <summary>
        /// Creates a new item using synth as a template.
        /// </summary>
        T Supplement(SyntheticEvent synth);
    }
}
