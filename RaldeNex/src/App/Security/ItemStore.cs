/*
 * Keeps a list of CertificateInfo entries as text inside one ImageFile, reached through a single
 * lazily built instance. The constructor picks that file. It uses the high-security folder when
 * InstanceHolder054 accepts it; otherwise it opens the medium-security store into the high folder.
 * Both paths fall back to the medium folder on failure. Every operation reads and decodes the
 * whole file, and Save, Remove and RemoveByName write a whole rebuilt text back rather than
 * editing entries in place.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace App.Security
{
	internal sealed class ItemStore
	{
		/// <summary>
		/// This must finish before any other member runs, since every method reads or writes
		/// through imageFile and decodes with the encoding set here.
		/// </summary>
		private ItemStore()
		{
			this.encoding = Parapet.Invoke();
			string mediumSecureDir = AppPaths.GetDataPath(BlobStringReader.ReadInternedString(4879));
			string highSecureDir = AppPaths.GetDataPath(BlobStringReader.ReadInternedString(4960));
			if (InstanceHolder054.Invoke(highSecureDir))
			{
				try
				{
					this.imageFile = new ImageFile(highSecureDir, AppPaths.LoadKeyBytes(BlobReader.ReadInt32(3180) != 0));
				}
				catch
				{
					// Any failure opening the high folder drops back to the medium folder, and
					// highSecureDir is then handed to InstanceHolder108.
					this.imageFile = new ImageFile(mediumSecureDir, AppPaths.LoadKeyBytes(BlobReader.ReadInt32(3184) != 0));
					InstanceHolder108.Invoke(highSecureDir);
				}
			}
			else
			{
				ImageFile mediumSsCManager = new ImageFile(mediumSecureDir, AppPaths.LoadKeyBytes(BlobReader.ReadInt32(3188) != 0));
				try
				{
					// The medium-security store is opened into the high-security folder before the
					// medium-security folder is touched, so a failure here leaves the old data in
					// place, and the store keeps using it.
					this.imageFile = mediumSsCManager.Open(highSecureDir, AppPaths.LoadKeyBytes(BlobReader.ReadInt32(3192) != 0));
					InstanceHolder108.Invoke(mediumSecureDir);
				}
				catch (Exception exception)
				{
					// The error is recorded through SecureFileWriter. If Open threw before
					// imageFile was assigned, a fresh medium ImageFile is built with the same key
					// flag that mediumSsCManager used.
					SecureFileWriter.WriteProtectedFile(Drift.Call(exception));
					if (this.imageFile == null)
					{
						this.imageFile = new ImageFile(mediumSecureDir, AppPaths.LoadKeyBytes(BlobReader.ReadInt32(3188) != 0));
					}
				}
			}
		}

		public static ItemStore Instance
		{
			get
			{
				// The store is built on first access and reused by later calls, so the folder
				// selection in the constructor runs once.
				if (ItemStore.instance == null)
				{
					ItemStore.instance = new ItemStore();
				}
				return ItemStore.instance;
			}
		}

		public void Save(CertificateInfo item, OperatingMode mode)
		{
			// Only null bytes become empty text here; ReadItems also treats a zero-length array as
			// empty.
			byte[] array = this.imageFile.ReadBytes();
			string content;
			if (array == null)
			{
				content = string.Empty;
			}
			else
			{
				content = InstanceHolder141.Call(this.encoding, array);
			}
			SerializableList<CertificateInfo> items = this.ParseItems(content);
			// Duplicates are checked only when the list passes the blob-read threshold. A match by
			// IsSameAs throws, and nothing is written.
			if (items != null && Tandem.Call(items) > BlobReader.ReadInt32(3124))
			{
				List<CertificateInfo>.Enumerator enumerator = Gossamer.Call(items);
				using (enumerator)
				{
					while (SharedHolder010.Invoke(ref enumerator))
					{
						CertificateInfo current = InstanceHolder010.Invoke(ref enumerator);
						if (current.IsSameAs(item))
						{
							throw new ResolutionException((Stage)BlobReader.ReadInt32(3128), mode, null, CookieDefaults.Invoke(BlobStringReader.ReadInternedString(4857), RequestConstants.Call(item), BlobStringReader.ReadInternedString(4857)));
						}
					}
				}
			}
			// The file is rewritten in full from the text just read plus the new entry's Drift
			// text, not from the parsed list.
			content = StandardDefaults.Invoke(content, Drift.Call(item));
			this.imageFile.Write(Dispatcher.Call(this.encoding, content), BlobReader.ReadInt32(3132) != 0);
		}

		public SerializableList<SignedMessageBase> LoadAll(OperatingMode mode)
		{
			// ReadItems turns a missing or zero-length file into an empty list, so null here can
			// come only from ParseItems.
			SerializableList<CertificateInfo> items = this.ReadItems(mode);
			if (items == null)
			{
				return null;
			}
			SerializableList<SignedMessageBase> result = new SerializableList<SignedMessageBase>();
			List<CertificateInfo>.Enumerator enumerator = Gossamer.Call(items);
			using (enumerator)
			{
				while (SharedHolder010.Invoke(ref enumerator))
				{
					CertificateInfo current = InstanceHolder010.Invoke(ref enumerator);
					InstanceHolder0122.Call(result, current);
				}
			}
			return result;
		}

		public void Remove(CertificateInfo item, OperatingMode mode)
		{
			if (item == null)
			{
				return;
			}
			SerializableList<CertificateInfo> items = this.ReadItems(mode);
			if (items != null && Tandem.Call(items) > BlobReader.ReadInt32(3136))
			{
				string text = "";
				bool flag = BlobReader.ReadInt32(3140) != 0;
				List<CertificateInfo>.Enumerator enumerator = Gossamer.Call(items);
				using (enumerator)
				{
					while (SharedHolder010.Invoke(ref enumerator))
					{
						CertificateInfo current = InstanceHolder010.Invoke(ref enumerator);
						if (current.IsSameAs(item) && current != item)
						{
							text = StandardDefaults.Invoke(text, Drift.Call(item));
							flag = (BlobReader.ReadInt32(3144) != 0);
						}
						else
						{
							text = StandardDefaults.Invoke(text, Drift.Call(current));
						}
					}
				}
				// Writing depends on flag, so when flag stays at its starting value the file is
				// not touched.
				if (flag)
				{
					this.imageFile.Write(Dispatcher.Call(this.encoding, text), BlobReader.ReadInt32(3148) != 0);
				}
				return;
			}
			// A null list, or one that fails the size check, throws here, whereas RemoveByName
			// returns quietly in the same case.
			throw new ResolutionException((Stage)BlobReader.ReadInt32(3152), mode);
		}

		internal SerializableList<CertificateInfo> ReadItems(OperatingMode mode)
		{
			byte[] array = this.imageFile.ReadBytes();
			if (array == null || (int)ByteArrayHelper.GetLength(array) == 0)
			{
				return new SerializableList<CertificateInfo>();
			}
			string content = InstanceHolder141.Call(this.encoding, array);
			return this.ParseItems(content);
		}

		internal CertificateInfo FindItem(string name, OperatingMode mode)
		{
			// Names that SharedHolder042 rejects fail before the file is read.
			if (SharedHolder042.Invoke(name))
			{
				throw new DecodeException(BlobStringReader.ReadInternedString(4860));
			}
			SerializableList<CertificateInfo> items = this.ReadItems(mode);
			// An empty store fails here; a name found nowhere fails after the loop, each with its
			// own blob-read stage.
			if (items == null || Tandem.Call(items) == 0)
			{
				throw new ResolutionException((Stage)BlobReader.ReadInt32(3156), mode);
			}
			List<CertificateInfo>.Enumerator enumerator = Gossamer.Call(items);
			using (enumerator)
			{
				while (SharedHolder010.Invoke(ref enumerator))
				{
					CertificateInfo current = InstanceHolder010.Invoke(ref enumerator);
					// The first entry whose RequestConstants value passes InstanceHolder100
					// against name is returned; later matches are never checked.
					if (InstanceHolder100.Invoke(RequestConstants.Call(current), name))
					{
						return current;
					}
				}
			}
			throw new ResolutionException((Stage)BlobReader.ReadInt32(3160), mode);
		}

		internal void RemoveByName(string name, OperatingMode mode)
		{
			if (SharedHolder042.Invoke(name))
			{
				throw new DecodeException(BlobStringReader.ReadInternedString(4860));
			}
			SerializableList<CertificateInfo> items = this.ReadItems(mode);
			if (items != null && Tandem.Call(items) > BlobReader.ReadInt32(3164))
			{
				string text = string.Empty;
				bool flag = BlobReader.ReadInt32(3168) != 0;
				List<CertificateInfo>.Enumerator enumerator = Gossamer.Call(items);
				using (enumerator)
				{
					while (SharedHolder010.Invoke(ref enumerator))
					{
						CertificateInfo current = InstanceHolder010.Invoke(ref enumerator);
						// Every entry matching name is dropped, not just the first, and the rest
						// are re-serialized through Drift in their original order.
						if (current.IsSameAs(name))
						{
							flag = (BlobReader.ReadInt32(3172) != 0);
						}
						else
						{
							text = StandardDefaults.Invoke(text, Drift.Call(current));
						}
					}
				}
				if (flag)
				{
					this.imageFile.Write(Dispatcher.Call(this.encoding, text), BlobReader.ReadInt32(3176) != 0);
				}
			}
		}

		private SerializableList<CertificateInfo> ParseItems(string content)
		{
			// Save calls this directly on decoded text, while the other readers go through
			// ReadItems, which first handles an empty file.
			return CertificateInfo.ParseList(content);
		}

		private static ItemStore instance;

		/// <summary>
		/// This is set only by the constructor, and all reads and writes of the store go through
		/// it.
		/// </summary>
		private ImageFile imageFile;

		private Encoding encoding;
	}
}
