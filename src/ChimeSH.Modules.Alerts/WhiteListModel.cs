/*
 * Property-only data classes with no logic: one holds an array of groups with three string fields
 * each, another a list of strings.
 */
using System;
using System.Collections.Generic;

namespace ChimeSH.Modules.Alerts
{
    public class WhiteListModel
    {
        public WhiteListGroup[] groups { get; set; }
    }

    public class WhiteListGroup
    {
        public string CN { get; set; }
        public string Sam { get; set; }
        public string Description { get; set; }
    }

    public class DeleteWhiteListGroupsModel
    {
        /// <summary>
        /// Starts null, since no constructor or initializer sets it.
        /// </summary>
        public List<String> Groups { get; set; }        
    }
}
