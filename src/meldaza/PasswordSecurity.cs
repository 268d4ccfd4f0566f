/*
 * Hashes passwords with BCrypt at work factor 12 and checks logins, using BCrypt verification when
 * IsHash recognises the stored value and exact ordinal comparison otherwise, so stored plain
 * values still work.
 */
using System;
using BCrypt.Net;

namespace Meldaza;

internal static class PasswordSecurity
{
    public const string DefaultAdminPassword = "1234";

    public static string HashPassword(string password)
    {
        return BCrypt.Net.BCrypt.HashPassword(password ?? string.Empty, workFactor: 12, enhancedEntropy: false);
    }

    public static bool VerifyPassword(string password, string storedPassword)
    {
        storedPassword ??= string.Empty;

        // Only the prefix decides the path, so any stored value starting with $2a$, $2b$ or $2y$
        // goes to BCrypt.
        if (IsHash(storedPassword))
        {
            return BCrypt.Net.BCrypt.Verify(password ?? string.Empty, storedPassword, false, hashType: HashType.SHA384);
        }

        // Nulls become empty first, so a null password against an empty stored value returns true.
        return string.Equals(password ?? string.Empty, storedPassword, StringComparison.Ordinal);
    }

    public static bool IsHash(string? storedPassword)
    {
        return !string.IsNullOrWhiteSpace(storedPassword)
            && (storedPassword.StartsWith("$2a$", StringComparison.Ordinal)
                || storedPassword.StartsWith("$2b$", StringComparison.Ordinal)
                || storedPassword.StartsWith("$2y$", StringComparison.Ordinal));
    }

    public static bool IsDefaultAdminPassword(string password)
    {
        // Null counts as empty, so it never matches.
        return string.Equals(password ?? string.Empty, DefaultAdminPassword, StringComparison.Ordinal);
    }
}
