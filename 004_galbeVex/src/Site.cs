/*
 * Holds a named site with a key, a community string and a list of Range entries. Both constructors
 * start with an empty, non-null list, and SiteKey and Community stay null.
 */
using System;
using System.Collections.Generic;

namespace galbeVex
{
    public class Site
    {
        public string Name { get; set; }
       public string SiteKey { get; set; }
        public string Community { get; set; }
        public List<Range> RangesList { get; set; }
        public Site()

        {
            Name = "";
            RangesList = new List<Range>();
        }  public Site(string name)

        {
            this.Name =name;
            RangesList = new List<Range>();
        }
    }
}
