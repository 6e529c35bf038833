using System;
using System.IO;
using System.Linq;
using Nancy;
using Nancy.Security;
using Chime.DirectoryServices;
using Chime.Enums;
using DataLayer.DTOs.Admin;
using ChimeSH.Model.Common;
using System.Security.Claims;
using Chime.Utils;
using Nancy.ModelBinding;
using Newtonsoft.Json;
using System.Web;
using DataLayer.DTOs;

namespace ChimeSH.Model.Utility
{
    public class PhotoResult
    {
        public readonly byte[] Photo;
        public readonly string MimeType;

        /// <summary>
        /// Reads the whole file into memory and throws if it is missing. The MIME type comes from
        /// the file name alone.
        /// </summary>
        public PhotoResult(string file)
        {
            Photo = System.IO.File.ReadAllBytes(file);
            MimeType = Nancy.MimeTypes.GetMimeType(file);
        }
    }

    public class SeekerInformation
    {
        /// <summary>
        /// Each field is a separate directory lookup keyed by SAM account name.
        /// </summary>
        public SeekerInformation(string user)
        {
            // Get the account information from AD
            firstName = ADHelper.Get().GetUserProperty(user, NameProperty.SamAccountName, NameProperty.FirstName);
            lastName = ADHelper.Get().GetUserProperty(user, NameProperty.SamAccountName, NameProperty.LastName);
            email = ADHelper.Get().GetUserProperty(user, NameProperty.SamAccountName, NameProperty.Mail);
            samaccountname = user;
        }
        public SeekerInformation(ClaimsIdentity user)
        {
            // A null identity leaves every property null.
            if (user == null) return;
            firstName = user.Claims.FirstOrDefault(c => c.Type == ClaimTypes.GivenName)?.Value;
            lastName = user.Claims.FirstOrDefault(c => c.Type == ClaimTypes.Surname)?.Value;
            var mail = user.Claims.FirstOrDefault(c => c.Type == ClaimTypes.Email)?.Value;
            // Falls back to the UPN claim when there is no email claim.
            if (mail == null)
            {
                mail = user.Claims.FirstOrDefault(c => c.Type == ClaimTypes.Upn)?.Value;
            }
            email = mail;
            // Taken from the Name claim, not looked up in the directory.
            samaccountname = user.Claims.FirstOrDefault(c => c.Type == ClaimTypes.Name)?.Value;
        }

        public string firstName { get; private set; }

        public string lastName { get; private set; }

        public string email { get; private set; }
        public string samaccountname { get; private set; }
    }

    public class UploadFileModel
    {
        public string SessionGuid { get; set; }
    }

    public class UploadPhotoModel
    {
        public int ID { get; set; }
    }

    public class UploadPhotoModel2
    {
        /// <summary>
        /// Same as UploadPhotoModel but keyed by GUID instead of an integer.
        /// </summary>
        public Guid ID { get; set; }
    }
}
