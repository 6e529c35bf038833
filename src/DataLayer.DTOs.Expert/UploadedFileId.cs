/*
 * Gives a file's ID, its display name and its stored path. The name is looked up by ID through the
 * shared UploadFileData instance rather than read from the file record.
 */
using System.Web;
using DataLayer.Data;
using Chime.Utils;
using Chime.Enums;
using System.ComponentModel.DataAnnotations;

namespace DataLayer.DTOs.Expert
{
    public class UploadedFileId
    {
        public UploadedFileId(UploadedFile f)
        {
            this.fileID = f.FileId;
            this.fileName = UploadFileData.Instance.GetFileName(f.FileId);
            FullPath = f.FilePath;
        }

        public int fileID { get; set; }

        public string fileName { get; set; }

        public string FullPath { get; set; }

        public override string ToString()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }
    }
}
