namespace Crm.Connect.RemoteControl;

/// <summary>Temporary activation links, of the one form
/// https://remote-control.velrilor.com/activate?token=TOKEN, TOKEN being 1 to 256 URL-safe
/// characters (ASCII letters, digits, '-', '_').</summary>
public static class ActivationLink
{
    private const string TokenQuery = "?token=";

    /// <summary>The link's token; a malformed link throws FormatException.</summary>
    public static string Token(string link)
    {
        if (Uri.TryCreate(link.Trim(), UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            && uri.IsDefaultPort && uri.UserInfo.Length == 0 && uri.Fragment.Length == 0
            && ManagedPlatform.IsHost(uri.Host) && uri.AbsolutePath == "/activate"
            && uri.Query.StartsWith(TokenQuery, StringComparison.Ordinal))
        {
            var token = uri.Query[TokenQuery.Length..];
            if (token.Length is > 0 and <= 256 && token.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
                return token;
        }
        throw new FormatException("Malformed activation link.");
    }
}
