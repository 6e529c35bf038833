/*
 * Copies a text resource with new text, keeping its content type, ID and type. DisplayText is not
 * copied. PlainOnly is not copied directly, but assigning Type sets it again for plain-only types.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using AdaptiveCards;
using Chime.DirectoryServices;
using Chime.Enums;
using Chime.Settings;
using DataLayer.Data;
using log4net;
using Microsoft.Bot.Schema;
using Newtonsoft.Json;

namespace DataLayer.DTOs.Queue
{
    public static class TextResourceValueExtensions
    {
        /// <summary>
        /// Returns a new instance and leaves the original unchanged, so shared template values can
        /// be customized per use.
        /// </summary>
        public static TextResourceValue WithText(this TextResourceValue textResource, string text)
        {
            return new TextResourceValue
            {
                ContentType = textResource.ContentType,
                Id = textResource.Id,
                Text = text,
                Type = textResource.Type
            };
        }
    }    

}
