namespace Crm.RemoteControl;

/// <summary>Interface text. The strings are written in the UI language (French) and returned as
/// they are.</summary>
public static class L
{
    public static string T(string text) => text;
}
