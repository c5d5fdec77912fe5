/*
 * Walks child element names down an XML tree, returning the element reached or its trimmed
 * non-blank text; a missing step gives null.
 */
using System.Xml.Linq;

namespace ObmeNo.Core.Utils;

public class XmlUtils
{
    public static XElement? Element(XElement? element, params string[] children)
    {
        if (element == null)
            return null;

        if (children.Count() == 0)
            return element;

        // Each name is looked up in the current element's namespace.
        return Element(element.Element(XName.Get(children[0], element.Name.NamespaceName)), children[1..]);
    }

    public static string? Value(XElement? element, params string[] children)
    {
        var value = Element(element, children)?.Value.Trim();

        if (!string.IsNullOrWhiteSpace(value))
            return value;

        return null;
    }
}
