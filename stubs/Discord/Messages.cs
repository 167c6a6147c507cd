// Stand-in for Discord.Net: talks to no Discord server. Message components, allowed mentions and
// message edits as plain data.
using System;
using System.Collections.Generic;

namespace Discord;

public sealed class ButtonComponent
{
    internal ButtonComponent(string label, string customId, ButtonStyle style)
    {
        Label = label;
        CustomId = customId;
        Style = style;
    }

    public string Label { get; }
    public string CustomId { get; }
    public ButtonStyle Style { get; }
}

public sealed class MessageComponent
{
    internal MessageComponent(IReadOnlyList<ButtonComponent> buttons) => Buttons = buttons;

    public IReadOnlyList<ButtonComponent> Buttons { get; }
}

public sealed class ComponentBuilder
{
    private readonly List<ButtonComponent> _buttons = new();

    /// <summary>
    /// Any number of buttons is accepted here. Discord.Net places them in rows of at most five and
    /// throws once all five rows are full.
    /// </summary>
    public ComponentBuilder WithButton(string label, string customId, ButtonStyle style)
    {
        if (string.IsNullOrEmpty(label) || label.Length > 80)
        {
            throw new ArgumentException("A button label must be 1-80 characters long.", nameof(label));
        }

        if (string.IsNullOrEmpty(customId) || customId.Length > 100)
        {
            throw new ArgumentException("A custom ID must be 1-100 characters long.", nameof(customId));
        }

        _buttons.Add(new ButtonComponent(label, customId, style));
        return this;
    }

    public MessageComponent Build() => new(_buttons.ToArray());
}

public sealed class AllowedMentions
{
    public static AllowedMentions None => new() { AllowedTypes = AllowedMentionTypes.None };

    public AllowedMentionTypes? AllowedTypes { get; set; }
}

public sealed class MessageProperties
{
    public string? Content { get; set; }
    public MessageComponent? Components { get; set; }
}
