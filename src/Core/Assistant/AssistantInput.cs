namespace Crm.RemoteControl.Assistant;

/// <summary>Turns the assistant's screenshot coordinates and key names into input packet values.</summary>
public static class AssistantInput
{
    private static readonly Dictionary<string, int> Keys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Backspace"] = 0x08, ["Tab"] = 0x09, ["Enter"] = 0x0D, ["Return"] = 0x0D, ["Shift"] = 0x10,
        ["Ctrl"] = 0x11, ["Control"] = 0x11, ["Alt"] = 0x12, ["Escape"] = 0x1B, ["Esc"] = 0x1B,
        ["Space"] = 0x20, ["PageUp"] = 0x21, ["PageDown"] = 0x22, ["End"] = 0x23, ["Home"] = 0x24,
        ["Left"] = 0x25, ["Up"] = 0x26, ["Right"] = 0x27, ["Down"] = 0x28,
        ["ArrowLeft"] = 0x25, ["ArrowUp"] = 0x26, ["ArrowRight"] = 0x27, ["ArrowDown"] = 0x28,
        ["Insert"] = 0x2D, ["Delete"] = 0x2E, ["Del"] = 0x2E, ["Win"] = 0x5B, ["Windows"] = 0x5B, ["Meta"] = 0x5B,
    };

    static AssistantInput()
    {
        for (int number = 1; number <= 12; number++) Keys["F" + number] = 0x6F + number;
    }

    /// <summary>Maps a pixel of a width × height screenshot to 0..65535 of the remote image, aiming
    /// at the pixel's centre, as the viewer maps its own pointer.</summary>
    public static (int X, int Y) Coordinates(int x, int y, int width, int height)
    {
        if (x < 0 || y < 0 || x >= width || y >= height)
            throw new ArgumentException($"The point ({x}, {y}) is outside the {width}×{height} screenshot.");
        return ((int)((x + 0.5) * 65535 / width), (int)((y + 0.5) * 65535 / height));
    }

    /// <summary>The Windows virtual-key code of a key name: a letter, a digit, F1-F12 or a named key.</summary>
    public static int Key(string? name)
    {
        if (name is { Length: 1 } && char.IsAsciiLetterOrDigit(name[0])) return char.ToUpperInvariant(name[0]);
        if (name is not null && Keys.TryGetValue(name, out int key)) return key;
        throw new ArgumentException($"Unknown key: {name}.");
    }
}
