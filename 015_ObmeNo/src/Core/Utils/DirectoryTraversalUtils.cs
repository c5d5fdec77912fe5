/*
 * Finds the highest-scoring directories beneath a root. Every directory at any depth under each
 * top-level folder is collected and scored by CalculateDirectoryValue from the numeric segments of
 * its path relative to the root. The scores are sorted in descending order and the first count
 * paths are returned; segments that do not parse as integers add nothing to a score.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ObmeNo.Core.Utils
{
    public class DirectoryTraversalUtils
    {
        public static List<string> FindTwoLatestDirectories(string rootPath)
        {
            return FindLatestDirectories(rootPath, 2);
        }

        /// <summary>
        /// An empty root yields an empty list, and a count above the number of directories returns
        /// them all. OrderByDescending is stable, so directories with equal scores keep their
        /// enumeration order.
        /// </summary>
        public static List<string> FindLatestDirectories(string rootPath, int count)
        {
            var topLevel = Directory.GetDirectories(rootPath);
            var allDirs = new List<(string Path, long Value)>();
            foreach (var top in topLevel)
            {
                var sub = Directory.GetDirectories(top, "*", SearchOption.AllDirectories);
                allDirs.Add((top, CalculateDirectoryValue(top, rootPath)));
                foreach (var d in sub)
                {
                    allDirs.Add((d, CalculateDirectoryValue(d, rootPath)));
                }
            }

            // Sort descending by value and take the requested number
            var candidates = allDirs.OrderByDescending(x => x.Value).Take(count);
            return candidates.Select(x => x.Path).ToList();
        }

        /// <summary>
        /// Scores a path from right to left. The last segment counts once, and each earlier numeric
        /// segment is scaled by a further factor of 100; skipped segments do not advance that
        /// factor. For root/3/12/7 this gives 7 + 12*100 + 3*10000 = 31207.
        /// </summary>
        private static long CalculateDirectoryValue(string dirPath, string rootPath)
        {
            // Remove root path and get only the relative part
            var relativePath = dirPath.Substring(rootPath.Length)
                                    .TrimStart(Path.DirectorySeparatorChar);

            var parts = relativePath.Split(Path.DirectorySeparatorChar);
            long value = 0;
            long multiplier = 1;

            // Process parts from right to left
            for (int i = parts.Length - 1; i >= 0; i--)
            {
                if (int.TryParse(parts[i], out int part))
                {
                    if (i == parts.Length - 1)
                    {
                        // Rightmost position - *1, next *100
                        value += part * multiplier;
                        multiplier *= 100;
                    }
                    else if (i == 0)
                    {
                        // Leftmost position - *1, next *1000
                        value += part * multiplier;
                        multiplier *= 1000;
                    }
                    else
                    {
                        // All other middle positions - *1, next *100
                        value += part * multiplier;
                        multiplier *= 100;
                    }
                }
            }

            return value;
        }
    }
}
