using System;
using System.Security.Cryptography;
using System.Text;
using NLog;

namespace eZdravieServer;

/// <summary>
/// Provides encryption and decryption for sensitive data (PINs) using Windows DPAPI.
/// </summary>
public static class PinProtection
{
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Marks DPAPI values. Unprotect treats any value without this prefix as a legacy plain-text
    /// PIN.
    /// </summary>
    private const string EncryptedPrefix = "DPAPI:";

    /// <summary>
    /// Encrypts a PIN using Windows DPAPI and returns it as a Base64 string with a prefix.
    /// </summary>
    /// <param name="pin">The plain text PIN to encrypt.</param>
    /// <returns>An encrypted string starting with "DPAPI:".</returns>
    public static string? Protect(string? pin)
    {
        // Null and empty are returned unchanged, so they are stored without the prefix.
        if (string.IsNullOrEmpty(pin))
            return pin;

        try
        {
            // CurrentUser scope ties the ciphertext to this Windows user, so other accounts cannot
            // decrypt it.
            byte[] protectedBytes = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(pin),
                null,
                DataProtectionScope.CurrentUser);
            return EncryptedPrefix + Convert.ToBase64String(protectedBytes);
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Failed to protect PIN with DPAPI");
            throw;
        }
    }

    /// <summary>
    /// Decrypts a PIN using Windows DPAPI.
    /// </summary>
    /// <param name="protectedPin">The encrypted string to decrypt.</param>
    /// <returns>The original plain text PIN.</returns>
    public static string? Unprotect(string? protectedPin)
    {
        if (string.IsNullOrEmpty(protectedPin))
            return protectedPin;

        if (!protectedPin.StartsWith(EncryptedPrefix))
        {
            // Legacy unencrypted PIN - will be encrypted on next save
            logger.Debug("Legacy unencrypted PIN detected - will be encrypted on next save");
            return protectedPin;
        }

        try
        {
            // Malformed Base64, or data protected by another user, throws. The error is logged and
            // rethrown.
            byte[] encryptedBytes = Convert.FromBase64String(protectedPin.Substring(EncryptedPrefix.Length));
            byte[] decryptedBytes = ProtectedData.Unprotect(
                encryptedBytes,
                null,
                DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(decryptedBytes);
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Failed to unprotect PIN with DPAPI");
            throw;
        }
    }

    /// <summary>
    /// Returns true if the given string is a DPAPI-encrypted PIN.
    /// </summary>
    public static bool IsEncrypted(string? pin)
    {
        // Checks only the prefix, not whether the rest actually decrypts.
        return !string.IsNullOrEmpty(pin) && pin.StartsWith(EncryptedPrefix);
    }
}
