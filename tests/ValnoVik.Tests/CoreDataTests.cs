/*
 * Tests the JSON repository that stores server records and app settings, and the service that
 * loads game profiles. Each repository test roots an AppPaths in its own folder, calls Load before
 * reading anything, changes records with UpsertServer or RemoveServer, and calls SaveAsync. It
 * then reads the raw files, or opens a second JsonRepository on the same paths, to see what
 * reached disk. The profile tests load the profiles shipped next to the test binaries together
 * with user files. They check overrides, validation, executable lookup and the escaping of values
 * placed inside quotes.
 */
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Tests;

public class JsonRepositoryTests
{
    /// <summary>
    /// Both dictionaries are case-insensitive, so the later lookups by "PASSWORD" and "GAMEPORT"
    /// only pass if the comparer is still there after a reload. "password" is the secret setting
    /// and "worldName" an ordinary one.
    /// </summary>
    private static ServerInstance NewServer(string name) => new()
    {
        GameId = "valheim",
        Name = name,
        InstallPath = Path.Combine(TestEnvironment.Home, name),
        Ports = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { ["gamePort"] = 2456 },
        Settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["password"] = "hunter22", ["worldName"] = "Midgard" }
    };

    [Fact]
    public async Task SaveAndLoadKeepSecretsEncryptedOnDiskAndPlainInMemory()
    {
        var paths = new AppPaths(TestEnvironment.NewFolder("repo"));
        var repository = new JsonRepository(paths);
        repository.Load();
        // A first start has no token yet: one is made and the settings must be saved.
        Assert.True(repository.SettingsMigrationRequired);
        // The token is read only after Load, which creates it on a first start.
        var token = repository.Settings.ApiToken;
        Assert.False(string.IsNullOrWhiteSpace(token));

        var server = NewServer("round-trip");
        repository.UpsertServer(server);
        await repository.SaveAsync();

        // The raw file shows the stored form: the password is gone, a value with the protected
        // prefix is there instead, and worldName stays plain in the indented JSON (note the ": "
        // spacing).
        var serversJson = File.ReadAllText(paths.ServersFile);
        Assert.DoesNotContain("hunter22", serversJson);
        Assert.Contains("dpapi:v1:", serversJson);
        Assert.Contains("\"worldName\": \"Midgard\"", serversJson);
        // The token must not appear in the settings file either, only in memory.
        Assert.DoesNotContain(token, File.ReadAllText(paths.SettingsFile));
        // Whatever temporary files the save uses must be gone once SaveAsync returns.
        Assert.Empty(Directory.GetFiles(paths.DataRoot, "*.tmp"));

        // A fresh instance has only the disk to go on, so these checks prove a full round trip.
        // Both migration flags are false because the token exists and the password is already
        // protected.
        var reloaded = new JsonRepository(paths);
        reloaded.Load();
        Assert.False(reloaded.SettingsMigrationRequired);
        Assert.False(reloaded.SecretsMigrationRequired);
        Assert.Equal(token, reloaded.Settings.ApiToken);
        var loaded = Assert.Single(reloaded.Servers);
        Assert.Equal("hunter22", loaded.Settings["PASSWORD"]);
        Assert.Equal(2456, loaded.Ports["GAMEPORT"]);
        // GetServer ignores the case of the id and returns the very object held in Servers.
        Assert.Same(loaded, reloaded.GetServer(server.Id.ToUpperInvariant()));

        reloaded.RemoveServer(server.Id);
        await reloaded.SaveAsync();
        // Load on the same instance replaces the in-memory list with what is on disk, so the
        // removal must have been saved.
        reloaded.Load();
        Assert.Empty(reloaded.Servers);
    }

    [Fact]
    public async Task CleartextSecretsAreFlaggedAndAnUnreadableFileIsKeptAside()
    {
        var paths = new AppPaths(TestEnvironment.NewFolder("repo-legacy"));
        Directory.CreateDirectory(paths.DataRoot);
        // The file is written by hand, with the RCON password in clear text under a camel-case
        // key; the test reads it back below as "rconpassword".
        File.WriteAllText(paths.ServersFile, "[{\"id\":\"aa11\",\"gameId\":\"rust\",\"name\":\"Old\",\"settings\":{\"rconPassword\":\"plain-secret\",\"serverIdentity\":\"obli\"}}]");

        var repository = new JsonRepository(paths);
        repository.Load();
        // A clear-text secret sets SecretsMigrationRequired, yet the value is still returned
        // unchanged in memory, and the next SaveAsync writes it protected.
        Assert.True(repository.SecretsMigrationRequired);
        Assert.Equal("plain-secret", repository.GetServer("aa11")!.Settings["rconpassword"]);
        await repository.SaveAsync();
        Assert.DoesNotContain("plain-secret", File.ReadAllText(paths.ServersFile));

        // A damaged file loads as empty with a warning, and its content survives the next save.
        File.WriteAllText(paths.ServersFile, "[{\"id\": broken");
        // A file that will not parse does not throw: the list becomes empty and a warning names
        // the file.
        repository.Load();
        Assert.Empty(repository.Servers);
        Assert.Contains(repository.LoadWarnings, warning => warning.Contains("servers.json"));
        // Exactly one servers.json.corrupt-* copy exists, and it holds the broken text byte for
        // byte.
        var copy = Assert.Single(Directory.GetFiles(paths.DataRoot, "servers.json.corrupt-*"));
        Assert.Equal("[{\"id\": broken", File.ReadAllText(copy));
    }

    [Fact]
    public async Task ExternalChangesAreReloadedExceptForLocallyManagedServers()
    {
        var paths = new AppPaths(TestEnvironment.NewFolder("repo-reload"));
        // Two repositories on one folder act as two separate processes sharing the files: "window"
        // and "agent".
        var window = new JsonRepository(paths);
        window.Load();
        var running = NewServer("running");
        var idle = NewServer("idle");
        window.UpsertServer(running);
        window.UpsertServer(idle);
        await window.SaveAsync();

        // Its own save is no external change: the in-memory records stay.
        window.ReloadIfChangedExternally();
        // Same, not Equal: the object in memory was not swapped for a freshly read copy.
        Assert.Same(idle, window.GetServer(idle.Id));

        // IsServerManagedLocally is a predicate over ids. A reload keeps the in-memory record for
        // every id it returns true for.
        window.IsServerManagedLocally = id => id == running.Id;
        running.Status = ServerStatus.Running;

        var agent = new JsonRepository(paths);
        agent.Load();
        agent.GetServer(running.Id)!.Name = "renamed by agent";
        agent.GetServer(idle.Id)!.Name = "idle, renamed by the agent";
        var added = NewServer("added-by-agent");
        agent.UpsertServer(added);
        await agent.SaveAsync();

        // After the agent's save, the reload brings in the idle rename and the new server. It
        // keeps the running server's own object, so its Running status and old name survive.
        window.ReloadIfChangedExternally();
        Assert.Equal(3, window.Servers.Count);
        Assert.Same(running, window.GetServer(running.Id));
        Assert.Equal(ServerStatus.Running, window.GetServer(running.Id)!.Status);
        Assert.Equal("idle, renamed by the agent", window.GetServer(idle.Id)!.Name);
        // The added server's password arrives decrypted, like any record read from disk.
        Assert.Equal("hunter22", window.GetServer(added.Id)!.Settings["password"]);
    }
}

public class GameProfileTests
{
    /// <summary>
    /// The profile JSON files copied next to the test binaries. The counts below compare against
    /// this list, computed once for the class.
    /// </summary>
    private static readonly string[] ShippedProfiles =
        Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Profiles"), "*.json");

    [Fact]
    public void UserProfilesOverrideBuiltInOnesAndBrokenFilesAreSkipped()
    {
        var paths = new AppPaths(TestEnvironment.NewFolder("profiles"));
        Directory.CreateDirectory(paths.Profiles);
        // gameId "Valheim" differs only in case from the built-in one and replaces it rather than
        // adding a profile, so the total still equals the shipped count. broken.json is skipped
        // without an exception.
        File.WriteAllText(Path.Combine(paths.Profiles, "my-valheim.json"),
            "{ \"gameId\": \"Valheim\", \"displayName\": \"Valheim (mine)\", \"steamAppId\": 896660, \"serverExecutable\": \"valheim_server.exe\", \"defaultSettings\": { \"Crossplay\": \"true\" } }");
        File.WriteAllText(Path.Combine(paths.Profiles, "broken.json"), "{ \"gameId\": ");

        var profiles = new GameProfileService(paths);
        profiles.Load();

        Assert.Equal(ShippedProfiles.Length, profiles.All.Count);
        var valheim = profiles.Get("VALHEIM")!;
        Assert.Equal("Valheim (mine)", valheim.DisplayName);
        // DefaultSettings was written with "Crossplay" and is read back as "crossplay".
        Assert.Equal("true", valheim.DefaultSettings["crossplay"]);
        Assert.Null(profiles.Get("no-such-game"));
    }

    [Fact]
    public void EveryShippedProfileLoadsAndPassesValidation()
    {
        Assert.NotEmpty(ShippedProfiles);
        var profiles = new GameProfileService(new AppPaths(TestEnvironment.NewFolder("profiles-shipped")));
        profiles.Load();
        Assert.Equal(ShippedProfiles.Length, profiles.All.Count);

        // Info issues are allowed. Any warning or error fails the test and is listed as "gameId:
        // message", so the failure output names the profile.
        var errors = new GameProfileValidationService().ValidateAll(profiles.All)
            .SelectMany(result => result.Issues
                .Where(issue => issue.Severity != GameProfileValidationSeverity.Info)
                .Select(issue => result.GameId + ": " + issue.Message))
            .ToList();
        Assert.Empty(errors);

        // The game ids the per-game tools compare against are all there.
        foreach (var id in new[] { "valheim", "rust", "palworld", "satisfactory", "project-zomboid", "seven-days-to-die",
                     "ark-survival-ascended", "ark-survival-evolved", "counter-strike-2", "minecraft-java", "minecraft-bedrock" })
        {
            Assert.NotNull(profiles.Get(id));
        }
    }

    [Fact]
    public void ExecutablesResolveInTheInstallFolderOrOnJavaHome()
    {
        var profiles = new GameProfileService(new AppPaths(TestEnvironment.NewFolder("profiles-exe")));
        profiles.Load();
        var install = TestEnvironment.NewFolder("install");
        var server = new ServerInstance { InstallPath = install };

        // The ARK path is built under the install folder even though no file exists there.
        Assert.Equal(Path.Combine(install, "ShooterGame", "Binaries", "Win64", "ArkAscendedServer.exe"),
            profiles.ResolveExecutable(profiles.Get("ark-survival-ascended")!, server));

        // A JDK-like folder with bin/java, using no ".exe" where the separator is '/'. JAVA_HOME
        // is process-wide, so it is restored in finally.
        var javaHome = TestEnvironment.NewFolder("jdk");
        Directory.CreateDirectory(Path.Combine(javaHome, "bin"));
        var java = Path.Combine(javaHome, "bin", Path.DirectorySeparatorChar == '/' ? "java" : "java.exe");
        File.WriteAllText(java, "");
        var previous = Environment.GetEnvironmentVariable("JAVA_HOME");
        Environment.SetEnvironmentVariable("JAVA_HOME", javaHome);
        try
        {
            // For minecraft-java the executable comes from JAVA_HOME, not from the server's
            // install folder.
            Assert.Equal(java, profiles.ResolveExecutable(profiles.Get("minecraft-java")!, server));
        }
        finally
        {
            Environment.SetEnvironmentVariable("JAVA_HOME", previous);
        }
    }

    [Fact]
    public void TokenValuesStayInsideTheirQuotes()
    {
        // Each double quote gets a backslash in front of it.
        Assert.Equal("say \\\"hi\\\"", GameProfileService.EscapeTokenValue("say \"hi\""));
        // The backslash before the closing quote is doubled so it does not escape it.
        Assert.Equal("C:\\Servers\\\\", GameProfileService.EscapeTokenValue("C:\\Servers\\"));
        // The input a\"b becomes a\\\"b: the backslash before the quote is doubled, then the quote
        // itself gets its own backslash.
        Assert.Equal("a\\\\\\\"b", GameProfileService.EscapeTokenValue("a\\\"b"));
        // A newline becomes a single space, so the value stays on one line.
        Assert.Equal("line one line two", GameProfileService.EscapeTokenValue("line one\nline two"));
    }
}
