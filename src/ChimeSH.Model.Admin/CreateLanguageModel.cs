/*
 * Plain data holder carrying two strings, name and dir, with no behavior of its own.
 */
using Chime.Settings;
using ChimeSH.Modules;
using log4net;
using Microsoft.CSharp.RuntimeBinder;
using Nancy;

namespace ChimeSH.Model.Admin
{
    public class CreateLanguageModel
    {
        public string name { get; set; }
        public string dir { get; set; }
    }
}
