/*
 * Keeps one BouncyCastle buffered cipher in a static field that code anywhere in the assembly can
 * read or replace.
 */
using Org.BouncyCastle.Crypto;
#pragma warning disable 1591

namespace App.Security
{
	internal sealed class BufferedCipherHolder
	{
		internal static IBufferedCipher Cipher;
	}
}

#pragma warning restore 1591
