using System.Collections.Generic;
using System.IO;

namespace App.Security
{
    /// <summary>
    /// A record that writes itself as one tagged string.
    /// </summary>
    internal interface ITextSource
    {
        string GetText();
    }

    /// <summary>
    /// A list of records whose text is the items' texts in order.
    /// </summary>
    internal sealed class SerializableList<T> : List<T>, ITextSource where T : ITextSource
    {
        public string GetText()
        {
            string text = string.Empty;
            foreach (T item in this)
            {
                text += item.GetText();
            }
            return text;
        }
    }
}

namespace CommontHelper
{
    internal static class FileHelper
    {
        /// <summary>
        /// Splits a client's file name on the characters no file name may hold, as FilePart does.
        /// </summary>
        internal static string[] GetFileNames(string fileName)
        {
            return fileName.Split(Path.GetInvalidFileNameChars());
        }
    }
}
