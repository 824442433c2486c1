/*
 * Finds an executable by probing folders in a fixed order: the app base directory and its Scripts,
 * Tools and ffmpeg\bin subfolders, then the parent directory with its Scripts and Tools, then each
 * PATH entry. It returns the first full path that exists, or null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TorveLin.Services;

internal static class ToolLocator
{
    public static string? FindExecutable(string fileName)
    {
        foreach (var folder in CandidateFolders())
        {
            var path = Path.Combine(folder, fileName);
            if (File.Exists(path)) return path;
        }
        return null;
    }

    private static IEnumerable<string> CandidateFolders()
    {
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        yield return baseDir;
        yield return Path.Combine(baseDir, "Scripts");
        yield return Path.Combine(baseDir, "Tools");
        yield return Path.Combine(baseDir, "ffmpeg", "bin");

        var parent = Directory.GetParent(baseDir)?.FullName;
        if (!string.IsNullOrWhiteSpace(parent))
        {
            yield return parent;
            yield return Path.Combine(parent, "Scripts");
            yield return Path.Combine(parent, "Tools");
        }

        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // Blank PATH entries are skipped, and an unset PATH adds no folders.
        foreach (var item in path.Split(Path.PathSeparator).Where(p => !string.IsNullOrWhiteSpace(p)))
            yield return item.Trim();
    }
}
