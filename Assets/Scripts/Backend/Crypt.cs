// Crypt: the game's own form/reply cipher (Web encrypts each form field name and value, and decrypts each reply).
// TripleDES (CBC, PKCS7) over UTF-8 text, carried as base64. No engine dependency: the server stand-in compiles this
// same file (stubs/GameServer/GameServer.csproj), so both ends share the key.
using System;
using System.Security.Cryptography;
using System.Text;

public static class Crypt
{
	private static readonly byte[] key = Encoding.ASCII.GetBytes("FallingSkies-Build02-Key");
	private static readonly byte[] iv = Encoding.ASCII.GetBytes("FSkies02");

	public static string SimpleTripleDes( string plainText )
	{
		using( TripleDES des = Create() )
		using( ICryptoTransform encryptor = des.CreateEncryptor() )
		{
			byte[] plain = Encoding.UTF8.GetBytes( plainText ?? string.Empty );
			return Convert.ToBase64String( encryptor.TransformFinalBlock( plain, 0, plain.Length ) );
		}
	}

	// Text that is not a ciphertext of this key (an empty body, an HTML error page) gives string.Empty,
	// which Web reports as an unknown server error.
	public static string SimpleTripleDesDecrypt( string cipherText )
	{
		try
		{
			byte[] cipher = Convert.FromBase64String( cipherText ?? string.Empty );
			using( TripleDES des = Create() )
			using( ICryptoTransform decryptor = des.CreateDecryptor() )
			{
				return Encoding.UTF8.GetString( decryptor.TransformFinalBlock( cipher, 0, cipher.Length ) );
			}
		}
		catch( FormatException )
		{
			return string.Empty;
		}
		catch( CryptographicException )
		{
			return string.Empty;
		}
	}

	private static TripleDES Create()
	{
		TripleDES des = TripleDES.Create();
		des.Key = key;
		des.IV = iv;
		des.Mode = CipherMode.CBC;
		des.Padding = PaddingMode.PKCS7;
		return des;
	}
}
