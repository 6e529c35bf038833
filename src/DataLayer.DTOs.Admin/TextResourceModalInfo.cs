/*
 * Builds one admin grid row for a text resource set. It copies the set's ID, name and description,
 * and reads the language name through the Language navigation property.
 */
using System.Web;
using DataLayer.Data;
using Chime.Utils;
using Chime.Enums;
using System.ComponentModel.DataAnnotations;

namespace DataLayer.DTOs.Admin
{
    public class TextResourceGridInfo
    {
        public TextResourceGridInfo(TextResourceSet tr)
        {
            id = tr.Id;
            name = tr.Name;
            description = tr.Description;
            language = tr.Language.Name;
        }

        public int id { get; set; }

        public string name { get; set; }

        public string description { get; set; }

        public string language { get; set; }

        public override string ToString()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }
    }
}
