/*
 * Rotates a log file into numbered archives (.1 newest) once it reaches a size limit, deleting the
 * oldest.
 */
using System;
using System.IO;

namespace ValnoVik.Services;

public static class LogFileRotation
{
    public static bool RotateIfNeeded(string path, long maxBytes, int keepArchives)
    {
        try
        {
            var fi = new FileInfo(path);
            // A missing file or one under the limit is left alone; a failed rotation also returns
            // false.
            if (!fi.Exists || fi.Length < maxBytes) return false;
            Rotate(path, keepArchives);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static void Rotate(string path, int keepArchives)
    {
        keepArchives = Math.Max(1, keepArchives);

        // Drop oldest.
        var oldest = $"{path}.{keepArchives}";
        if (File.Exists(oldest)) File.Delete(oldest);

        // Shift .{n-1} -> .{n}, descending.
        for (int i = keepArchives - 1; i >= 1; i--)
        {
            var src = $"{path}.{i}";
            var dst = $"{path}.{i + 1}";
            if (File.Exists(src)) File.Move(src, dst, overwrite: true);
        }

        // Move live -> .1
        File.Move(path, path + ".1", overwrite: true);
    }
}
