/*
 * A file's name, its path and an optional creation time.
 */
using System;

namespace LorreDor.Model.File
{
    public class FileInfo
    {
        public string FileName { get; set; }
        public string Path { get; set; }
        public DateTime? CreatedDate { get; set; }
    }
}
