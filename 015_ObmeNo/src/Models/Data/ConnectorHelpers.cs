/*
 * Converts a raw database field to a nullable DateTime, mapping DBNull to null.
 */
namespace ObmeNo.Models.Data;

public class ConnectorHelpers
{
    public static DateTime? ParseDBDateField(object dbField)
    {
        return (dbField == DBNull.Value) ? null : Convert.ToDateTime(dbField);
    }
}
