/*
 * Holds one part of a multipart form-data upload: its field name, a file name, the content stream,
 * the content type and the disposition. The shorter constructor forwards to the full one, using
 * "text/plain" and "form-data" as defaults.
 */
using System;
using System.IO;
namespace App.Security
{
    /// <summary>
    /// form-data中获取的文件对象
    /// </summary>
    public sealed class MultipartFormPart
    {
        /// <summary>
        /// Backing field for Data, whose setter is private, so only the constructor assigns it.
        /// </summary>
        private Stream _data;
        private string _fileName;
        /// <summary>
        /// 构造函数
        /// </summary>
        public MultipartFormPart(string name, string fileName, Stream data) : this(name, fileName, data, "text/plain", "form-data")
        {
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        public MultipartFormPart(string name, string fileName, Stream data, string contentType, string contentDisposition)
        {
            Name = name;
            var files = CommontHelper.FileHelper.GetFileNames(fileName);
            // A null or empty result from the helper gives an empty FileName rather than null.
            if (files == null || files.Length == 0)
            {
                FileName = string.Empty;
            }
            else
            {
                // Keeps only the last entry the helper returns, e.g. the third of three.
                FileName = files[files.Length - 1];
            }
            Data = data;
            ContentType = contentType;
            ContentDisposition = contentDisposition;
        }
        /// <summary>
        /// 数据
        /// </summary>
        public Stream Data { get => _data; private set => _data = value; }
        /// <summary>
        /// 文件名
        /// </summary>
        public string FileName { get => _fileName; set => _fileName = value; }
        /// <summary>
        /// 名字
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 内容类型
        /// </summary>
        public string ContentType { get; set; }
        /// <summary>
        /// 展示的内容
        /// </summary>
        public string ContentDisposition { get; set; }
    }
}
