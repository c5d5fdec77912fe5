using System.Reflection;

namespace ObmeNo.Core.Utils;

public static class ReflectionUtils
{
    private static Dictionary<string, Type>? _connectorTypesDictionary = null;

    /// <summary>
    /// The result is built once and cached; without locking, concurrent first calls may each build
    /// it, and the last one stored wins.
    /// </summary>
    public static Dictionary<string, Type> GetConnectorTypesDictionary()
    {
        if (_connectorTypesDictionary == null)
        {
            // Find connectors...
            List<Type> connectorTypeList = Assembly.GetAssembly(typeof(Worker))!.GetTypes()
                .Where(t => t.Namespace != null && t.Namespace.StartsWith("ObmeNo.Connectors"))
                .Where(t => t.GetCustomAttributes(typeof(ConnectorAttribute), true).Length > 0)
                .ToList();

            // Two connectors sharing a Type value make ToDictionary throw; a null Type also
            // throws.
            _connectorTypesDictionary = connectorTypeList.ToDictionary(x => ((ConnectorAttribute)Attribute.GetCustomAttribute(x, typeof(ConnectorAttribute))!).Type!, y => y);
        }

        return _connectorTypesDictionary;
    }

    /// <summary>
    /// Gets the ConnectorAttribute for a connector instance.
    /// </summary>
    /// <param name="connectorInstance">The connector instance to inspect for the attribute.</param>
    /// <returns>The <see cref="ConnectorAttribute"/> associated with the provided instance's runtime type.</returns>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="connectorInstance"/> is null.</exception>
    /// <exception cref="InvalidOperationException">Thrown when the instance's type does not contain a ConnectorAttribute.</exception>
    public static ConnectorAttribute GetConnectorAttribute(object connectorInstance)
    {
        if (connectorInstance == null)
        {
            throw new ArgumentNullException(nameof(connectorInstance));
        }

        Type type = connectorInstance.GetType();
        // Inherited attributes count, so a subclass of a connector resolves to its base's
        // attribute.
        ConnectorAttribute? attribute = type.GetCustomAttribute<ConnectorAttribute>(true);

        if (attribute == null)
        {
            throw new InvalidOperationException($"The type {type.FullName} does not have a ConnectorAttribute.");
        }

        return attribute;
    }
}
