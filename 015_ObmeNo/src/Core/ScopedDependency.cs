/*
 * Immutable holder for a required dependency scope name; a null scope throws.
 */
namespace ObmeNo.Core
{
    internal class ScopedDependency : IScopedDependency
    {
        public ScopedDependency(string scope)
        {
            Scope = scope ?? throw new ArgumentNullException(nameof(scope));
        }

        public string Scope { get; }
    }
}
