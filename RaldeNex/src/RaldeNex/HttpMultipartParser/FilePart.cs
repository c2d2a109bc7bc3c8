using System;
using System.IO;
using System.Linq;

namespace RaldeNex.HttpMultipartParser
{
    /// <summary>
    /// Describes a file part of a multipart form.
    /// </summary>
    public class FilePart
    {
        /// <summary>
        /// Parts built without headers default to "text/plain" and "form-data".
        /// </summary>
        public FilePart(string name, string fileName, Stream data)
            : this(name, fileName, data, "text/plain", "form-data")
        { 
        }

        public FilePart(string name, string fileName, Stream data, string contentType, string contentDisposition)
        {
            Name = name;
            // Splitting on invalid file-name characters and keeping the last piece strips any
            // client-supplied path, e.g. "dir/a.txt" gives "a.txt". A name ending in such a
            // character gives "". The set of invalid characters depends on the platform, and a
            // null fileName throws here.
            string[] fileNames = fileName.Split(Path.GetInvalidFileNameChars());
            if (fileNames == null || fileNames.Length == 0)
            {
                this.FileName = null;
            }
            else
            {
                this.FileName = fileNames[fileNames.Length - 1];
            }
            Data = data;
            ContentType = contentType;
            ContentDisposition = contentDisposition;
        }

        /// <summary>
        ///     Gets the stream that holds the file data.
        /// </summary>
        public Stream Data { get; private set; }
        /// <summary>
        ///     Gets or sets the name of the file received with from the client.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        ///     Gets or sets the name of the property that contains the file data in the multipart form description.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        ///     Gets or sets the type of data that this file data represents.
        /// </summary>
        public string ContentType { get; set; }
        /// <summary>
        ///     Gets or sets the content disposition of this part.
        /// </summary>
        public string ContentDisposition { get; set; }
        
    }
}
