namespace ValnoVik.Services;

/// <summary>
/// Folder rules for live server installs, deletes and file access: no drive or filesystem roots,
/// no system, program, synchronized or user-document folders, and nothing that overlaps the
/// application's own folders.
/// </summary>
public static class ServerPathSafetyService
{
    private static readonly bool IsWindows = Path.DirectorySeparatorChar == '\\';
    private static readonly StringComparison Comparison = IsWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    private static readonly string[] UnixSystemFolders =
    {
        "/bin", "/boot", "/dev", "/etc", "/lib", "/lib32", "/lib64", "/libx32", "/proc", "/run", "/sbin", "/sys", "/usr"
    };

    public static bool IsSafeServerRoot(string? path, out string reason)
    {
        if (!TryNormalize(path, out var full, out reason))
        {
            return false;
        }

        if (IsFilesystemRoot(full))
        {
            reason = $"{full} is the root of a drive or filesystem. Use a folder inside it instead.";
            return false;
        }

        // A protected folder refuses itself and everything inside it.
        foreach (var (label, folder) in ProtectedFolders())
        {
            if (IsSameOrInside(full, folder))
            {
                reason = $"{full} is inside {label} ({folder}), where live server files are blocked by permissions, synchronization or other programs.";
                return false;
            }
        }

        if (full.Split(Path.DirectorySeparatorChar).Any(part => part.StartsWith("OneDrive", StringComparison.OrdinalIgnoreCase)))
        {
            reason = $"{full} is inside a OneDrive folder. Synchronization locks and rewrites live server files.";
            return false;
        }

        // The application's own folders must neither hold nor be held by a server folder, since
        // server folders are written, restored and deleted as a whole.
        foreach (var (label, folder) in AppFolders())
        {
            if (PathsOverlap(full, folder))
            {
                reason = $"{full} overlaps {label} ({folder}). Keep server folders apart from the application's own folders.";
                return false;
            }
        }

        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(profile) && IsSameOrInside(profile, full))
        {
            reason = $"{full} holds the user profile folder ({profile}). Use a dedicated folder for servers.";
            return false;
        }

        reason = string.Empty;
        return true;
    }

    public static bool PathsOverlap(string? first, string? second)
    {
        if (!TryNormalize(first, out var a, out _) || !TryNormalize(second, out var b, out _))
        {
            return false;
        }

        return IsSameOrInside(a, b) || IsSameOrInside(b, a);
    }

    public static bool AreSamePath(string? first, string? second)
        => TryNormalize(first, out var a, out _)
           && TryNormalize(second, out var b, out _)
           && string.Equals(a, b, Comparison);

    /// <summary>
    /// Creates the folder when missing and proves it writable by writing and deleting a probe file.
    /// </summary>
    public static bool TryPrepareWritableDirectory(string? path, out string error)
    {
        if (!TryNormalize(path, out var full, out error))
        {
            return false;
        }

        try
        {
            Directory.CreateDirectory(full);
            var probe = Path.Combine(full, ".write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            error = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            error = $"{full} could not be created or written: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// A server folder may be deleted only when it would be a safe server root and it is neither
    /// the shared servers root nor a folder that contains it.
    /// </summary>
    public static bool IsSafeDeleteTarget(string? fullPath, string? serversRoot, out string error)
    {
        if (!IsSafeServerRoot(fullPath, out error))
        {
            return false;
        }

        if (TryNormalize(serversRoot, out var root, out _) && TryNormalize(fullPath, out var target, out _) && IsSameOrInside(root, target))
        {
            error = AreSamePath(target, root)
                ? "This is the shared servers root, which holds every server's folder."
                : $"This folder contains the shared servers root ({root}).";
            return false;
        }

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Resolves a path relative to the server's install folder (either slash, leading slashes
    /// ignored) and refuses anything that lands outside it.
    /// </summary>
    public static bool TryResolveInsideServerRoot(string? serverRoot, string? relativePath, out string? fullPath, out string error)
    {
        fullPath = null;
        if (!TryNormalize(serverRoot, out var root, out _))
        {
            error = "The server has no valid install folder.";
            return false;
        }

        var relative = (relativePath ?? string.Empty).Replace('\\', '/').TrimStart('/');
        if (relative.Length > 0 && (Path.IsPathRooted(relative) || (IsWindows && relative.Contains(':'))))
        {
            error = "Only paths inside the server folder are allowed.";
            return false;
        }

        string candidate;
        try
        {
            candidate = Normalize(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        }
        catch (Exception ex)
        {
            error = "The path is not valid: " + ex.Message;
            return false;
        }

        if (!IsSameOrInside(candidate, root))
        {
            error = "The path leads outside the server folder.";
            return false;
        }

        fullPath = candidate;
        error = string.Empty;
        return true;
    }

    private static IEnumerable<(string Label, string Folder)> ProtectedFolders()
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var candidates = new List<(string, string)>
        {
            ("the Windows folder", Environment.GetFolderPath(Environment.SpecialFolder.Windows)),
            ("the system folder", Environment.GetFolderPath(Environment.SpecialFolder.System)),
            ("Program Files", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)),
            ("Program Files (x86)", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)),
            ("the Desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)),
            ("Documents", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)),
            ("OneDrive", Environment.GetEnvironmentVariable("OneDrive") ?? string.Empty),
            ("OneDrive", Environment.GetEnvironmentVariable("OneDriveCommercial") ?? string.Empty)
        };
        if (IsWindows)
        {
            candidates.Add(("ProgramData", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)));
        }
        else
        {
            candidates.AddRange(UnixSystemFolders.Select(folder => ("a system folder", folder)));
        }

        foreach (var (label, folder) in candidates)
        {
            // Mono maps Documents (and, without a desktop, the Desktop) to the home folder itself;
            // the home folder is guarded separately so servers may still live under it.
            if (TryNormalize(folder, out var full, out _) && !IsFilesystemRoot(full) && !AreSamePath(full, profile))
            {
                yield return (label, full);
            }
        }
    }

    private static IEnumerable<(string Label, string Folder)> AppFolders()
    {
        yield return ("the application folder", Normalize(AppContext.BaseDirectory));
        yield return ("the application data folder", Normalize(AppPaths.DefaultDataRoot));
    }

    private static bool TryNormalize(string? path, out string full, out string error)
    {
        full = string.Empty;
        if (string.IsNullOrWhiteSpace(path))
        {
            error = "Choose a folder.";
            return false;
        }

        try
        {
            full = Normalize(path);
            error = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            error = $"The folder path is not valid: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Absolute form without a trailing separator. Off Windows, backslashes count as separators,
    /// because the code writes them and MONO_IOMAP maps them at access time.
    /// </summary>
    private static string Normalize(string path)
    {
        var text = path.Trim();
        if (!IsWindows)
        {
            text = text.Replace('\\', '/');
        }

        var full = Path.GetFullPath(text);
        var root = Path.GetPathRoot(full) ?? string.Empty;
        return full.Length > root.Length ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : full;
    }

    private static bool IsFilesystemRoot(string full)
        => string.Equals(full.TrimEnd(Path.DirectorySeparatorChar), (Path.GetPathRoot(full) ?? string.Empty).TrimEnd(Path.DirectorySeparatorChar), Comparison);

    private static bool IsSameOrInside(string path, string folder)
    {
        if (string.Equals(path, folder, Comparison))
        {
            return true;
        }

        var prefix = folder.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ? folder : folder + Path.DirectorySeparatorChar;
        return path.StartsWith(prefix, Comparison);
    }
}
