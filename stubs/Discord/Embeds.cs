// Stand-in for Discord.Net: talks to no Discord server. Embeds as plain data, checked against
// Discord's limits (title 256, description 4096, 25 fields, field name 256 and value 1024, 6000 in all).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Discord;

public readonly struct Color
{
    public Color(uint rawValue)
    {
        if (rawValue > 0xFFFFFF)
        {
            throw new ArgumentException("A color must be at most 0xFFFFFF.", nameof(rawValue));
        }

        RawValue = rawValue;
    }

    public uint RawValue { get; }

    public override string ToString() => "#" + RawValue.ToString("X6");
}

public readonly struct EmbedField
{
    internal EmbedField(string name, string value, bool inline)
    {
        Name = name;
        Value = value;
        Inline = inline;
    }

    public string Name { get; }
    public string Value { get; }
    public bool Inline { get; }
}

public sealed class Embed
{
    internal Embed(string? title, string? description, Color? color, DateTimeOffset? timestamp, IReadOnlyList<EmbedField> fields)
    {
        Title = title;
        Description = description;
        Color = color;
        Timestamp = timestamp;
        Fields = fields;
    }

    public string? Title { get; }
    public string? Description { get; }
    public Color? Color { get; }
    public DateTimeOffset? Timestamp { get; }
    public IReadOnlyList<EmbedField> Fields { get; }
}

public sealed class EmbedBuilder
{
    private readonly List<EmbedField> _fields = new();
    private string? _title;
    private string? _description;
    private Color? _color;
    private DateTimeOffset? _timestamp;

    public EmbedBuilder WithTitle(string title)
    {
        _title = CheckLength(title, 256, nameof(title));
        return this;
    }

    public EmbedBuilder WithDescription(string description)
    {
        _description = CheckLength(description, 4096, nameof(description));
        return this;
    }

    public EmbedBuilder WithColor(Color color)
    {
        _color = color;
        return this;
    }

    public EmbedBuilder WithCurrentTimestamp()
    {
        _timestamp = DateTimeOffset.UtcNow;
        return this;
    }

    public EmbedBuilder AddField(string name, string value, bool inline = false)
    {
        if (_fields.Count == 25)
        {
            throw new ArgumentException("An embed can have at most 25 fields.", nameof(name));
        }

        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("A field name and value can't be empty.", nameof(name));
        }

        _fields.Add(new EmbedField(CheckLength(name, 256, nameof(name)), CheckLength(value, 1024, nameof(value)), inline));
        return this;
    }

    public Embed Build()
    {
        var length = (_title?.Length ?? 0) + (_description?.Length ?? 0) + _fields.Sum(f => f.Name.Length + f.Value.Length);
        if (length > 6000)
        {
            throw new InvalidOperationException("Total embed length must be at most 6000 characters.");
        }

        return new Embed(_title, _description, _color, _timestamp, _fields.ToArray());
    }

    /// <summary>
    /// A null title or description fails here with NullReferenceException, while Discord.Net's
    /// EmbedBuilder accepts null for both.
    /// </summary>
    private static string CheckLength(string text, int max, string parameter)
        => text.Length <= max ? text : throw new ArgumentException($"Length must be at most {max}.", parameter);
}
