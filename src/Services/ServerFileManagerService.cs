using System.Text;
using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>
/// A single entry in a server file manager listing. Kept as a small record so the UI doesn't need to
/// know about <see cref="FileInfo"/> / <see cref="DirectoryInfo"/> details.
/// </summary>
public sealed record ServerFileEntry(string Name, string RelativePath, bool IsDirectory, long Size, DateTime ModifiedUtc);

/// <summary>
/// Browses and edits files under a managed server's install folder (<see cref="ServerInstance.InstallPath"/>).
/// Every operation resolves the caller-supplied path through
/// <see cref="ServerPathSafetyService.TryResolveInsideServerRoot"/>, so nothing can read, write, rename or
/// delete outside the server's own folder.
/// <para>
/// Text editing is size-capped and refuses files that look binary; uploads and downloads stream so
/// large files (full map data etc.) are handled without buffering everything into memory.
/// </para>
/// </summary>
public sealed class ServerFileManagerService
{
    /// <summary>
    /// Hard cap for editing a file as text (4 MB). Anything bigger should be downloaded instead, so the
    /// editor never has to hold a multi-hundred-megabyte game data file in memory or in a TextBox.
    /// </summary>
    public const long MaxTextBytes = 4 * 1024 * 1024;

    /// <summary>
    /// Hard cap for a single uploaded file (512 MB). Large enough for the biggest server config/data
    /// file this scope is expected to touch while still preventing an accidental uncontrolled stream.
    /// </summary>
    public const long MaxUploadBytes = 512L * 1024 * 1024;

    /// <summary>
    /// Optional sink; when null, file operations still run but nothing is logged.
    /// </summary>
    private readonly EventLogService? _events;

    public ServerFileManagerService(EventLogService? events = null) => _events = events;

    /// <summary>
    /// Resolves <paramref name="relativePath"/> to a full path confined to the server's install folder,
    /// throwing <see cref="UnauthorizedAccessException"/> for anything outside it (e.g.
    /// <c>../evil.txt</c>) so the path-safety rule is enforced in exactly one place for every operation.
    /// </summary>
    public string Resolve(ServerInstance server, string relativePath)
    {
        // Every public operation funnels through here, so path confinement is decided in one
        // place.
        if (!ServerPathSafetyService.TryResolveInsideServerRoot(server.InstallPath, relativePath, out var full, out var error))
            throw new UnauthorizedAccessException(error);
        return full!;
    }

    /// <summary>Converts an absolute in-scope path back to the forward-slash relative form shown in the UI.</summary>
    public string ToRelative(ServerInstance server, string fullPath)
    {
        // Trimming the trailing separator keeps the root length exact, so the slice below starts
        // just past the separator.
        var root = Path.GetFullPath(server.InstallPath).TrimEnd('\\', '/');
        // A path no longer than the root is the root itself and maps to the empty relative path.
        // Example: root "C:\srv" and "C:\srv\cfg\a.ini" give "cfg/a.ini".
        return fullPath.Length > root.Length ? fullPath[(root.Length + 1)..].Replace('\\', '/') : string.Empty;
    }

    /// <summary>
    /// Lists the folders and files directly inside <paramref name="relativeDir"/>. Directory entries
    /// always sort above files (each group alphabetically, case-insensitive) so the grid reads like a
    /// classic file manager. Reparse points (symlinks/junctions) are skipped from the enumeration
    /// entirely so a link can never lead the browser outside the server folder.
    /// </summary>
    public IReadOnlyList<ServerFileEntry> List(ServerInstance server, string relativeDir)
    {
        // Throws before any disk access when the folder lies outside the server root.
        var dir = Resolve(server, relativeDir);
        if (!Directory.Exists(dir))
            throw new DirectoryNotFoundException("Folder not found.");

        var info = new DirectoryInfo(dir);
        // Both queries are lazy; the final ToList materialises folders first, then files, so
        // folders always sort above files.
        var folders = info.EnumerateDirectories()
            .Where(d => !d.Attributes.HasFlag(FileAttributes.ReparsePoint))
            .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
            .Select(d => new ServerFileEntry(d.Name, ToRelative(server, d.FullName), true, 0, d.LastWriteTimeUtc));
        var files = info.EnumerateFiles()
            .Where(f => !f.Attributes.HasFlag(FileAttributes.ReparsePoint))
            .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .Select(f => new ServerFileEntry(f.Name, ToRelative(server, f.FullName), false, f.Length, f.LastWriteTimeUtc));
        return folders.Concat(files).ToList();
    }

    /// <summary>
    /// Reads a file as text for the in-app editor. Refuses anything over <see cref="MaxTextBytes"/> and
    /// anything that sniffs as binary (a NUL byte in the first 8000 bytes) so an accidental click on a model/
    /// dll/image can't load megabytes of mojibake into a TextBox.
    /// </summary>
    public string ReadText(ServerInstance server, string relativePath)
    {
        var path = Resolve(server, relativePath);
        var info = new FileInfo(path);
        if (!info.Exists)
            throw new FileNotFoundException("File not found.");
        if (info.Length > MaxTextBytes)
            throw new InvalidOperationException("File is too large to edit as text (4 MB limit). Download it instead.");

        // The length check above keeps this full read to at most 4 MB.
        var bytes = File.ReadAllBytes(path);
        // Only the first 8000 bytes are sniffed; a NUL later in the file is not detected.
        var sample = bytes.AsSpan(0, Math.Min(bytes.Length, 8000));
        if (sample.IndexOf((byte)0) >= 0)
            throw new InvalidOperationException("This looks like a binary file. Download it instead of editing.");

        // Strip a UTF-8 byte-order mark if present so the editor shows clean text.
        using var reader = new StreamReader(new MemoryStream(bytes), Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Saves edited text to <paramref name="relativePath"/>. Text is always written as UTF-8 without a
    /// BOM (a common gotcha for JSON/YAML/INI parsers), via a temp file + atomic move so a crash
    /// mid-save never leaves the target truncated.
    /// </summary>
    public void WriteText(ServerInstance server, string relativePath, string content)
    {
        var path = Resolve(server, relativePath);
        // Measured in encoded UTF-8 bytes, not characters, so the cap matches the size on disk.
        if (Encoding.UTF8.GetByteCount(content) > MaxTextBytes)
            throw new InvalidOperationException("Content exceeds the 4 MB text limit.");
        // The parent is never created here; saving into a missing folder fails instead.
        EnsureParentExists(path);

        // The temp file sits beside the target so the move stays on one volume.
        var temp = path + ".elsatia-tmp";
        // An empty content string still produces an empty file.
        File.WriteAllText(temp, content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        File.Move(temp, path, overwrite: true); // atomic on the same volume
        Log(server, $"Edited file {ToRelative(server, path)}");
    }

    /// <summary>
    /// Writes an uploaded stream to <paramref name="relativePath"/> (overwriting an existing file of the
    /// same name). Streams in 80 KB blocks and enforces <see cref="MaxUploadBytes"/> so a huge upload
    /// can't fill the disk silently; a temp file plus atomic move means a cancelled/interrupted upload
    /// leaves no partial file behind.
    /// </summary>
    public async Task WriteStreamAsync(ServerInstance server, string relativePath, Stream source, CancellationToken cancellationToken)
    {
        var path = Resolve(server, relativePath);
        // Without this check the move would target a folder path rather than replace a file.
        if (Directory.Exists(path))
            throw new InvalidOperationException("A folder with that name already exists.");
        EnsureParentExists(path);

        // Kept in the target folder so the final move is a same-volume rename.
        var temp = path + ".elsatia-upload";
        long total = 0;
        try
        {
            // The stream is closed by the end of this block, before the move, so the temp file is
            // released and complete.
            using (var output = File.Create(temp))
            {
                var buffer = new byte[80 * 1024];
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    total += read;
                    // The running total is checked before writing, so at most MaxUploadBytes ever
                    // reach disk.
                    if (total > MaxUploadBytes)
                        throw new InvalidOperationException("Upload exceeds the 512 MB limit.");
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                }
            }
            // Only reached after a full copy; cancellation or the size limit skips it.
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // Runs on success too, but then the temp file has already been moved away and nothing
            // is deleted.
            if (File.Exists(temp)) File.Delete(temp);
        }
        // Logged only after a successful move, since any exception leaves before this line.
        Log(server, $"Uploaded file {ToRelative(server, path)} ({total:N0} bytes)");
    }

    /// <summary>
    /// Copies a local file into <paramref name="relativeDir"/>, keeping its original name (overwriting
    /// an existing file of the same name). The file already exists on disk, so this is a plain copy
    /// rather than a stream.
    /// </summary>
    public void ImportFile(ServerInstance server, string sourceFile, string relativeDir)
    {
        // Only the destination is confined; the source may be anywhere the admin picked.
        var dir = Resolve(server, relativeDir);
        // Re-resolving with the leaf name keeps the final path inside the server root as well.
        var dest = Resolve(server, Path.Combine(ToRelative(server, dir), Path.GetFileName(sourceFile)));
        File.Copy(sourceFile, dest, overwrite: true);
        Log(server, $"Imported file {ToRelative(server, dest)}");
    }

    /// <summary>Copies a file to a destination chosen by the admin.</summary>
    public void ExportFile(ServerInstance server, string relativePath, string destinationFile)
    {
        var path = Resolve(server, relativePath);
        if (!File.Exists(path))
            throw new FileNotFoundException("File not found.");
        // The destination lies outside the server folder by design, so it is not resolved.
        File.Copy(path, destinationFile, overwrite: true);
    }

    /// <summary>
    /// Opens <paramref name="relativePath"/> for streamed download by the caller. Stream-only (never a
    /// fully-buffered read) so files of any size can be passed on without exhausting memory.
    /// </summary>
    public Stream OpenRead(ServerInstance server, string relativePath)
    {
        var path = Resolve(server, relativePath);
        if (!File.Exists(path))
            throw new FileNotFoundException("File not found.");
        // Sharing read, write and delete lets a running server keep using the file during a
        // download.
        return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
    }

    /// <summary>
    /// Renames a file or folder in place (same parent directory, new leaf name). Refuses to rename the
    /// server's own root folder — doing so would orphan the install path tracked in
    /// <see cref="ServerInstance"/>. Returns the new relative path so the UI can re-select it.
    /// </summary>
    public string Rename(ServerInstance server, string relativePath, string newName)
    {
        // Rejects separators and "..", so the new name can only be a single leaf in the same
        // folder.
        ValidateName(newName);
        var source = Resolve(server, relativePath);
        // Resolve also accepts the root itself, so it has to be refused separately.
        RejectRoot(server, source);

        // Converted back to backslashes so Path.GetDirectoryName splits the parent correctly; a
        // top-level item gives an empty parent.
        var parentRelative = Path.GetDirectoryName(ToRelative(server, source).Replace('/', '\\')) ?? string.Empty;
        var destination = Resolve(server, Path.Combine(parentRelative, newName));

        // Neither move overwrites, so an existing item with the new name makes the rename fail.
        if (File.Exists(source))
            File.Move(source, destination);
        else if (Directory.Exists(source))
            Directory.Move(source, destination);
        else
            throw new FileNotFoundException("Item not found.");

        Log(server, $"Renamed {ToRelative(server, source)} -> {ToRelative(server, destination)}");
        return ToRelative(server, destination);
    }

    /// <summary>
    /// Creates an empty folder named <paramref name="name"/> directly inside <paramref name="relativeParent"/>.
    /// </summary>
    public string CreateFolder(ServerInstance server, string relativeParent, string name)
    {
        // Validated before resolving so a nested or traversing name never becomes a path.
        ValidateName(name);
        var parent = Resolve(server, relativeParent);
        var dest = Resolve(server, Path.Combine(ToRelative(server, parent).Replace('/', '\\'), name));
        // Succeeds without error if the folder already exists.
        Directory.CreateDirectory(dest);
        Log(server, $"Created folder {ToRelative(server, dest)}");
        return ToRelative(server, dest);
    }

    /// <summary>
    /// Deletes a file or a whole folder tree. Like <see cref="Rename"/>, the server root folder itself is
    /// protected. There is no Recycle Bin fallback here — the deletion is irreversible.
    /// </summary>
    public void Delete(ServerInstance server, string relativePath)
    {
        var target = Resolve(server, relativePath);
        RejectRoot(server, target);
        // A file is checked first; a directory is deleted with its whole tree.
        if (File.Exists(target))
            File.Delete(target);
        else if (Directory.Exists(target))
            Directory.Delete(target, recursive: true);
        else
            throw new FileNotFoundException("Item not found.");
        Log(server, $"Deleted {ToRelative(server, target)}");
    }

    private static void ValidateName(string name)
    {
        // "." and ".." contain no invalid characters, so they are rejected by name.
        if (string.IsNullOrWhiteSpace(name) || name is "." or ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ArgumentException("Invalid file or folder name.");
    }

    private void RejectRoot(ServerInstance server, string fullPath)
    {
        // Compared by path sameness instead of string equality, so trailing separators or casing
        // do not slip past.
        if (ServerPathSafetyService.AreSamePath(fullPath, server.InstallPath))
            throw new UnauthorizedAccessException("The server root folder itself cannot be renamed or deleted here.");
    }

    private static void EnsureParentExists(string path)
    {
        var parent = Path.GetDirectoryName(path);
        if (parent is null || !Directory.Exists(parent))
            throw new DirectoryNotFoundException("Parent folder not found.");
    }

    /// <summary>
    /// Every entry uses the fixed "File Manager" category, keyed by the server's id.
    /// </summary>
    private void Log(ServerInstance server, string message) =>
        _events?.Add(server.Id, "File Manager", message);
}
