using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using System.Text.Json;

namespace GarroRex;

public sealed class GarroRexKeyVerifier : ILicenseVerifier
{
	/// <summary>Ed25519 public half, the same on every OS — every GarroRex build carries it, and so does anyone who wants to check a key for themselves.</summary>
	public const string PublicKey = "WvUGRvW23zoPhBGzGXIb7fUgvbcDBk2WwUUblRKnbxg=";

	private const string Prefix = "GARROREX-";

	public Task<LicenseCheck> VerifyAsync(string key, CancellationToken cancellation = default)
		=> Task.FromResult(Verify(key));

	public static LicenseCheck Verify(string key)
		=> Verify(key, PublicKey);

	/// <summary>Is this key one we issued? No server in the middle and nothing to phone home to.</summary>
	internal static LicenseCheck Verify(string key, string publicKey)
	{
		var nope = new LicenseCheck(false, "That license key isn't valid. Copy it again from your receipt.");

		key = key.Trim();
		// The prefix match is case-sensitive and ordinal-culture-dependent as StartsWith defaults,
		// so a lowercased key is refused.
		if (!key.StartsWith(Prefix)) return nope;

		var pieces = key[Prefix.Length..].Split('.');
		// Exactly one dot is required: the signed JSON body, then its signature, both in
		// Base64url.
		if (pieces.Length != 2 || FromBase64Url(pieces[0]) is not { } body || FromBase64Url(pieces[1]) is not { } signature)
		{
			return nope;
		}

		var check = new Ed25519Signer();
		check.Init(false, new Ed25519PublicKeyParameters(Convert.FromBase64String(publicKey)));
		check.BlockUpdate(body, 0, body.Length);
		// The signature covers the raw body bytes, so the JSON is parsed only after it proves
		// genuine.
		if (!check.VerifySignature(signature)) return nope;

		try
		{
			using var document = JsonDocument.Parse(body);
			var root = document.RootElement;
			if (root.GetProperty("product").GetString() != "pro") return nope;
			return new LicenseCheck(true, "GarroRex Pro is on — thank you!",
				Owner: root.GetProperty("email").GetString() ?? "",
				Order: root.GetProperty("order").GetString() is { } o ? o : null);
		}
		catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException) { return nope; }
	}

	/// <summary>Base64url without its padding, the way the website writes every key.</summary>
	private static byte[]? FromBase64Url(string s)
	{
		s = s.Replace('-', '+').Replace('_', '/');
		// Pads to a multiple of four: a length of 10 gets two "=", 11 gets one, 12 gets none.
		s += new string('=', (4 - s.Length % 4) % 4);
		try { return Convert.FromBase64String(s); }
		catch (FormatException) { return null; }
	}
}

/// <summary>Sends people to the website to buy; nothing lands here, everything happens there.</summary>
public sealed class WebsitePurchase : IPurchaseFlow
{
	public Uri CheckoutUrl => new("https://store.example/buy");
}
