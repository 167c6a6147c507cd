// Stand-in for Discord.Net: talks to no Discord server. Slash command definitions as plain data,
// checked against Discord's rules for names, descriptions and options.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Discord;

public abstract class ApplicationCommandProperties
{
    private protected ApplicationCommandProperties(string name) => Name = name;

    public string Name { get; }
}

public sealed class SlashCommandProperties : ApplicationCommandProperties
{
    internal SlashCommandProperties(string name, string description, IReadOnlyList<ApplicationCommandOptionProperties> options)
        : base(name)
    {
        Description = description;
        Options = options;
    }

    public string Description { get; }
    public IReadOnlyList<ApplicationCommandOptionProperties> Options { get; }
}

public sealed class ApplicationCommandOptionProperties
{
    internal ApplicationCommandOptionProperties(string name, ApplicationCommandOptionType type, string description, bool isRequired, bool isAutocomplete)
    {
        Name = name;
        Type = type;
        Description = description;
        IsRequired = isRequired;
        IsAutocomplete = isAutocomplete;
    }

    public string Name { get; }
    public ApplicationCommandOptionType Type { get; }
    public string Description { get; }
    public bool IsRequired { get; }
    public bool IsAutocomplete { get; }
}

public sealed class SlashCommandBuilder
{
    private readonly List<ApplicationCommandOptionProperties> _options = new();
    private string? _name;
    private string? _description;

    public SlashCommandBuilder WithName(string name)
    {
        _name = CheckName(name);
        return this;
    }

    public SlashCommandBuilder WithDescription(string description)
    {
        _description = CheckDescription(description);
        return this;
    }

    public SlashCommandBuilder AddOption(string name, ApplicationCommandOptionType type, string description, bool? isRequired = null, bool isAutocomplete = false)
    {
        CheckName(name);
        CheckDescription(description);
        if (_options.Count == 25)
        {
            throw new ArgumentException("A command can have at most 25 options.", nameof(name));
        }

        if (_options.Any(o => o.Name == name))
        {
            throw new ArgumentException($"Option \"{name}\" is already defined.", nameof(name));
        }

        if (isRequired == true && _options.Any(o => !o.IsRequired))
        {
            throw new ArgumentException("Required options must come before optional ones.", nameof(isRequired));
        }

        _options.Add(new ApplicationCommandOptionProperties(name, type, description, isRequired == true, isAutocomplete));
        return this;
    }

    public SlashCommandProperties Build()
        => new(_name ?? throw new InvalidOperationException("A slash command needs a name."),
            _description ?? throw new InvalidOperationException("A slash command needs a description."),
            _options.ToArray());

    private static string CheckName(string name)
    {
        if (string.IsNullOrEmpty(name) || name.Length > 32 || name != name.ToLowerInvariant()
            || !name.All(c => char.IsLetterOrDigit(c) || c is '-' or '_'))
        {
            throw new ArgumentException($"\"{name}\" is not a valid command or option name (1-32 lowercase letters, digits, - or _).", nameof(name));
        }

        return name;
    }

    private static string CheckDescription(string description)
    {
        if (string.IsNullOrEmpty(description) || description.Length > 100)
        {
            throw new ArgumentException("A description must be 1-100 characters long.", nameof(description));
        }

        return description;
    }
}

public sealed class AutocompleteResult
{
    /// <summary>
    /// Any value is kept here, while Discord.Net's AutocompleteResult throws ArgumentException for
    /// a value that is neither a string nor a number.
    /// </summary>
    public AutocompleteResult(string name, object value)
    {
        if (string.IsNullOrEmpty(name) || name.Length > 100)
        {
            throw new ArgumentException("A choice name must be 1-100 characters long.", nameof(name));
        }

        Name = name;
        Value = value;
    }

    public string Name { get; }
    public object Value { get; }
}
