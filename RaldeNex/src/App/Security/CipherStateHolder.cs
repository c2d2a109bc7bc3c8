/*
 * Keeps one CertificateHolder value in a static field that code anywhere in the assembly can read
 * or replace.
 */
#pragma warning disable 1591

namespace App.Security
{
	internal sealed class CipherStateHolder
	{
		internal static CertificateHolder State;
	}
}

#pragma warning restore 1591
