/*
 * Imports every embedded JSON resource of the program's assembly as a text resource template into
 * the data store of a site folder. The folder is the single command-line argument, or the
 * program's own folder when it holds settings.xml. Configuration is initialized from that folder's
 * settings.xml before any resource is read. Missing templates are created. Existing ones that
 * differ are overwritten only after the user confirms in a dialog.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

using Newtonsoft.Json;
using DataLayer;
using DataLayer.DTOs;
using Chime.Settings;

namespace TextResourcePopulator
{
    class Program
    {

        static void Main(string[] args)
        {
            try
            {
                Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory); // command line does not set current directory properly

                string siteName = "";
                // Only exactly one argument counts as a site. Zero or several arguments fall back
                // to the program folder.
                if (args.Length == 1)
                {
                    siteName = args[0];
                }
                else if (File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "settings.xml")))
                {
                    siteName = Directory.GetCurrentDirectory();
                }
                else
                {
                    return; // no site given and no settings.xml beside the program
                }


                if (!string.IsNullOrEmpty(siteName))
                {
                    // Trailing slashes are removed, so "C:\Site\" becomes "C:\Site" before
                    // settings.xml is appended.
                    siteName = siteName.TrimEnd(new char[] { '\\', '/' });
                }

                XmlConfigurationManager.Initialize(Path.Combine(siteName, "settings.xml"));

                var assembly = Assembly.GetAssembly(typeof(Program));

                // Only names ending in lowercase ".json" are taken, and they are handled in sorted
                // name order so runs repeat the same sequence.
                foreach (var file in assembly.GetManifestResourceNames().Where(file => file.EndsWith(".json")).OrderBy(s => s))
                {
                    var s = assembly.GetManifestResourceStream(file);
                    if (s == null)
                    {
                        Console.WriteLine("Unable to access resource stream for " + file);
                        continue;
                    }

                    using (StreamReader r = new StreamReader(s))
                    {
                        // A failure on one resource is printed and the loop moves on to the next
                        // file.
                        try
                        {
                            var resource = JsonConvert.DeserializeObject<TextResourceDetails>(r.ReadToEnd());
                            var existing = AdminData.Instance.GetTextResource(resource.name);
                            if (existing != null)
                            {
                                // The stored id is copied so the update targets the existing
                                // record.
                                resource.id = existing.id;
                                // The dialog appears only when the content differs, and it
                                // defaults to No, so pressing Enter keeps the customized template.
                                if (!resource.AreSame(existing) && MessageBox.Show("Text resource template " + resource.name + 
                                        " exists.\r\nWould you like to update it?\r\n\r\nNOTE: This will overwrite any customizations that have been made to the template.\r\nIt will not change any queue text resources.",
                                    "Update Text Resource Template?", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                                {
                                    AdminData.Instance.UpdateTextResource(resource);
                                    Console.WriteLine("Updated text resource " + resource.name);
                                }
                            }
                            else
                            {
                                AdminData.Instance.CreateTextResource(resource);
                                Console.WriteLine("Created text resource " + resource.name);
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("Exception in " + e);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // Failures outside the per-resource handler, such as configuration setup, end the
                // run with a message box.
                MessageBox.Show(e.ToString(), e.Message);
            }
        }
    }
}
