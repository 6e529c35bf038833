/*
 * Holds a named, language-specific set of text resources keyed by TextResourceTypes name, and
 * converts it to and from a Data.TextResourceSet. The constructors give every enum value an entry,
 * so CreateTextResource writes a full set and Update fills in types missing from an existing one.
 * AreSame compares two sets by their identifying fields and texts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Chime.Enums;
using DataLayer.Data;
using Newtonsoft.Json;

namespace DataLayer.DTOs
{
    public class TextResourceDetails
    {
        public int id { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public int language { get; set; }
        public Dictionary<string, Queue.TextResourceValue> Resources { get; set; }

        /// <summary>
        /// Starts with an empty plain-text value for every TextResourceTypes member; the entity
        /// constructor then overwrites the ones stored in the set.
        /// </summary>
        public TextResourceDetails()
        {
            this.Resources = Enum.GetValues (typeof(TextResourceTypes)).Cast<TextResourceTypes> ().ToDictionary (type => type.ToString (), type => Queue.TextResourceValue.PlainText (type, string.Empty));
        }

        public TextResourceDetails (TextResourceSet txt) : this()
        {
            this.id = txt.Id;
            this.name = txt.Name;
            this.description = txt.Description;
            this.language = txt.LanguageID;

            List<Data.TextResourceValue> resourceValues = txt.TextResourceValues.ToList();
            foreach (Data.TextResourceValue value in resourceValues)
            {
                // Stored values whose type number is not an enum member are dropped. If two values
                // share a type, the later one wins.
                if (Enum.IsDefined (typeof(TextResourceTypes), value.ResourceType))
                {
                    TextResourceTypes type = (TextResourceTypes)value.ResourceType;
                    Resources[type.ToString ()] = new Queue.TextResourceValue () { ContentType = value.ContentType, Id = value.Id, Text = value.Text, Type = type };
                }
            }
        }

        public TextResourceSet CreateTextResource ()
        {
            Data.TextResourceSet tResource = new Data.TextResourceSet()
            {
                Name = name,
                Description = description,
                LanguageID = language
            };
            // Adds one value per entry, so the new set holds every type in Resources; value IDs
            // are not copied.
            tResource.TextResourceValues.AddRange (Resources.Values.Select (value => new Data.TextResourceValue () { Text = value.Text, ContentType = value.ContentType, ResourceType = (int) value.Type }));

            return tResource;
        }

        public void Update(Data.TextResourceSet tResource )
        {
            tResource.Name = name;
            tResource.Description = description;
            tResource.LanguageID = language;
            foreach (var value in Resources)
            {
                // Values are matched by resource type. An existing value gets the new text and
                // content type, and a missing one is added with the set's ID. Stored values for
                // types absent from Resources stay untouched.
                Data.TextResourceValue tValue = tResource.TextResourceValues.FirstOrDefault(v => v.ResourceType == (int)value.Value.Type);
                if (tValue != null)
                {
                    tValue.Text = value.Value.Text;
                    tValue.ContentType = value.Value.ContentType;
                }
                else
                {
                    tResource.TextResourceValues.Add(new Data.TextResourceValue()
                    {
                        Text = value.Value.Text,
                        ContentType = value.Value.ContentType,
                        ResourceType = (int)value.Value.Type,
                        TextResourceSetId = tResource.Id
                    });
                }
            }
        }

        /// <summary>
        /// Description is not compared, and only keys present in both dictionaries are checked, so
        /// a key missing from other counts as equal. Example: the same id, name and language, with
        /// one shared key whose texts differ, gives false.
        /// </summary>
        public bool AreSame (TextResourceDetails other)
        {
            if (id != other.id)
                return false;
            else if (name != other.name)
                return false;
            else if (language != other.language)
                return false;
            else
            {
                foreach (KeyValuePair<string, Queue.TextResourceValue> thisKvp in this.Resources)
                {
                    string thisKey = thisKvp.Key;
                    Queue.TextResourceValue thisValue = thisKvp.Value;
                    Queue.TextResourceValue otherValue;

                    if (other.Resources.TryGetValue (thisKey, out otherValue))
                    {
                        if (thisValue.Text != otherValue.Text || thisValue.ContentType != otherValue.ContentType)
                            return false;
                    }
                }

                return true;
            }
        }

        public override string ToString ()
        {
            return JsonConvert.SerializeObject (this, Formatting.Indented);
        }
    }
}
