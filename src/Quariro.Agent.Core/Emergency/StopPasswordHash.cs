/*
 * Turns a typed stop password into the bytes that are hashed and checked, and builds scrypt hash
 * strings from them.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Quariro.Agent.Core.Emergency;

public static class StopPasswordHash
{
	public const int MinChars = 6;

	public const int MaxBytes = 72;

	public static byte[]? Normalize(string? typed)
	{
		if (typed == null)
		{
			return null;
		}
		string normalized;
		try
		{
			// Normalize throws ArgumentException on invalid Unicode such as a lone surrogate,
			// which counts as a bad password.
			normalized = typed.Trim().Normalize(NormalizationForm.FormC);
		}
		catch (ArgumentException)
		{
			return null;
		}
		// Counting runes makes a surrogate pair one character; the trimmed text needs at least
		// six.
		if (normalized.EnumerateRunes().Count() < MinChars)
		{
			return null;
		}
		byte[] bytes = Encoding.UTF8.GetBytes(normalized);
		if (bytes.Length > MaxBytes)
		{
			return null;
		}
		return bytes;
	}

	public static string Create(string password, byte[] salt, int n, int r, int p, int length = 32)
	{
		byte[] hash = Scrypt.Derive(Normalize(password) ?? throw new ArgumentException("Not a valid stop password.", nameof(password)), salt, n, r, p, length);
		// Yields scrypt$n$r$p$salt$hash with base64 salt and hash.
		return string.Create(CultureInfo.InvariantCulture, $"scrypt${n}${r}${p}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}");
	}
}
