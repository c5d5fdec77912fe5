/*
 * Builds the path of a database file inside a folder under the system temp directory, creating
 * that folder first if absent.
 */
namespace ObmeNo.Connectors.SyntheticData;

internal static class Utils
{
    public static string GetCreateDbPath()
    {
        var tempFolder = Path.GetTempPath();
        var dbFolder = Path.Combine(tempFolder, "sollevia_synthetic_data");

        if (!Directory.Exists(dbFolder))
        {
            Directory.CreateDirectory(dbFolder);
        }

        return Path.Combine(dbFolder, "database.db");
    }
}
