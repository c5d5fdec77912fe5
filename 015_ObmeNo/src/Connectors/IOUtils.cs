using System;
using System.IO;
using System.Linq;

namespace ObmeNo.Connectors;

public static class IOUtils
{
    /// <summary>
    ///     Retrieves recently modified files from a directory based on specified criteria.
    /// </summary>
    /// <param name="directoryPath">The path to the directory containing the files.</param>
    /// <param name="searchPattern">The search pattern to match file names.</param>
    /// <param name="minutes">The number of minutes to look back for recent files; default is -30.</param>
    /// <returns>An array of <see cref="FileInfo" /> objects representing files found in the directory.</returns>
    public static FileInfo[] GetRecentFiles(string directoryPath, string searchPattern, int minutes = -30)
    {
        var directory = new DirectoryInfo(directoryPath);
        // Minutes must be negative to look back; a positive value moves the cutoff into the future
        // and usually returns nothing. Local time is compared with local CreationTime.
        var timeAgo = DateTime.Now.AddMinutes(minutes);
        // Only the top directory is searched, and results are ordered newest first, e.g. with the
        // default -30 a file created 10 minutes ago comes before one created 25 minutes ago.
        return directory.GetFiles(searchPattern, SearchOption.TopDirectoryOnly)
            .Where(file => file.CreationTime >= timeAgo).OrderByDescending(file => file.CreationTime).ToArray();
    }
}
