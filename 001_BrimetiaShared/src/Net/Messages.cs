/*
 * Declares the REST request and response records for login, registration, claim and the login
 * reply, and holds the account name and password limits used for validation.
 */
namespace Brimetia.Shared.Net;

// Requêtes REST
public sealed record LoginRequest(string Name, string? Password = null);
public sealed record RegisterRequest(string Name, string Password);
public sealed record ClaimRequest(string Name, string Code, string Password);
public sealed record LoginResponse(string Token, Guid AccountId, string Name);

// Règles imposées aux comptes (serveur et client valident avec les mêmes)
public static class AccountRules
{
    public const int NameMin = 3;
    public const int NameMax = 24;
    public const int PasswordMin = 8;
    public const int PasswordMax = 128;
    public const string NameHint = "3 à 24 caractères (lettres, chiffres, - ou _)";
    public const string PasswordHint = "8 caractères au moins";

    /// <summary>
    /// Null fails the pattern, and only ASCII letters, digits, hyphen and underscore pass, so a
    /// name with an accented letter such as 'é' is rejected.
    /// </summary>
    public static bool ValidName(string name) =>
        name is { Length: >= NameMin and <= NameMax } && name.All(c =>
            c is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '-' or '_');

    public static bool ValidPassword(string password) =>
        password is { Length: >= PasswordMin and <= PasswordMax };
}
