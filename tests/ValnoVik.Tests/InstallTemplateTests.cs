/*
 * Runs one server template end to end on a real AppHost. A preset is written as camelCase JSON
 * into the templates file, read back through ServerTemplateService, used to create a server,
 * merged into a second server with and without overwrite, and finally deleted. The service reads
 * the file written here, so the write has to come before the first query.
 */
using System.Text.Json;
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Tests;

/// <summary>Server templates (server-templates.json) through ServerTemplateService on a real AppHost.</summary>
public class InstallTemplateTests
{
    [Fact]
    public async Task TemplateCreatesAServerIsAppliedToAnotherAndIsDeleted()
    {
        using var host = new AppHost();
        host.Initialize(false);
        var template = new ServerTemplatePreset
        {
            Id = "valheim-small", Name = "Valheim small", GameId = "valheim", DefaultServerName = "Small",
            Ports = [new ServerTemplatePort { Name = "Game", Port = 2466 }, new ServerTemplatePort { Name = "extraPort", Port = 2470 }],
            LaunchArguments = ["-crossplay"],
            Settings = new Dictionary<string, string> { ["maxPlayers"] = "4", ["worldName"] = "Tiny" }
        };
        // JsonSerializerDefaults.Web writes camelCase property names. A one-element array is
        // written because GetTemplates reads back a list, and the next line asserts it holds
        // exactly one entry.
        File.WriteAllText(host.Paths.ServerTemplatesFile, JsonSerializer.Serialize(new[] { template }, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        var templates = new ServerTemplateService(host);
        Assert.Equal("Valheim small", Assert.Single(templates.GetTemplates()).Name);

        // The name is padded with spaces, yet the saved name is asserted as Small, so creation
        // trims it.
        var created = await templates.CreateServerFromTemplateAsync(templates.GetTemplates()[0], " Small ", TestEnvironment.NewFolder("small"));

        var saved = host.Repository.GetServer(created.Id)!;
        Assert.Equal(("Small", "valheim-small", "4", "Tiny"), (saved.Name, saved.PresetId, saved.Settings["maxPlayers"], saved.Settings["worldName"]));
        // The template port named Game lands under the profile's default key for its Game port.
        // extraPort has no matching default and is stored under its own name.
        var gameKey = host.Profiles.Get("valheim")!.DefaultPorts.First(p => p.Name == "Game").Key;
        Assert.Equal((2466, 2470), (saved.Ports[gameKey], saved.Ports["extraPort"]));
        Assert.Equal(["-crossplay"], saved.ExtraLaunchArguments);

        // Without overwrite only missing values are added; with it the template's values win.
        var other = new ServerInstance { GameId = "valheim", Name = "Other", InstallPath = TestEnvironment.NewFolder("other") };
        other.Settings["maxPlayers"] = "10";
        host.Repository.UpsertServer(other);
        // With overwrite false, the existing maxPlayers of 10 survives and the missing worldName
        // Tiny is added. The result's messages report the kept value.
        var kept = await templates.ApplyTemplateToExistingServerAsync(other, template, overwrite: false);
        Assert.Equal(("10", "Tiny"), (other.Settings["maxPlayers"], other.Settings["worldName"]));
        Assert.Contains(kept.Messages, m => m.Contains("maxPlayers kept at 10"));
        var overwritten = await templates.ApplyTemplateToExistingServerAsync(other, template, overwrite: true);
        Assert.Equal("4", other.Settings["maxPlayers"]);
        Assert.Contains(overwritten.Messages, m => m.Contains("maxPlayers changed from 10 to 4"));
        // A server whose game id differs from the template's is rejected with
        // InvalidOperationException.
        var wrongGame = new ServerInstance { GameId = "rust", Name = "Rusty" };
        await Assert.ThrowsAsync<InvalidOperationException>(() => templates.ApplyTemplateToExistingServerAsync(wrongGame, template, true));

        // The id is matched without regard to case. The second call returns false because the
        // template is already gone, and the list ends empty.
        Assert.True(await templates.DeleteTemplateAsync("VALHEIM-SMALL"));
        Assert.False(await templates.DeleteTemplateAsync("valheim-small"));
        Assert.Empty(templates.GetTemplates());
    }
}
