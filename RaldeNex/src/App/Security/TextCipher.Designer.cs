using System.Configuration.Install;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace App.Security
{
	internal sealed class TextCipher : ICodec
	{
		private System.Text.Encoding encoding;
		private CipherHelper cipherHelper;
		private byte[] iv;
		private byte[] key;
		public static int DefaultKeySize = BlobReader.ReadInt32(3228);
		public string Name
		{
			get
			{
				return Valley.Invoke(key);
			}
		}
		public int Length
		{
			get
			{
				return (int)ByteArrayHelper.GetLength(key);
			}
		}
		public System.Text.Encoding Encoding
		{
			get
			{
				if (encoding == null)
				{
					encoding = Parapet.Invoke();
				}
				return encoding;
			}
			set
			{
				encoding = value;
			}
		}
		public string Encrypt(string text)
		{
			byte[] data = Dispatcher.Call(Encoding, text);
			return Valley.Invoke(Encrypt(data));
		}
		public byte[] Encrypt(byte[] data)
		{
			if (data == null || (int)ByteArrayHelper.GetLength(data) == 0)
			{
				return null;
			}
			return cipherHelper.EncryptWithIv(key, iv, data);
		}
		public string Decrypt(string text)
		{
			byte[] data = Tunnel.Invoke(text);
			return InstanceHolder141.Call(Encoding, Decrypt(data));
		}
		public byte[] Decrypt(byte[] data)
		{
			if (data == null || (int)ByteArrayHelper.GetLength(data) == 0)
			{
				return null;
			}
			return cipherHelper.DecryptWithIv(key, iv, data);
		}
	}
}
