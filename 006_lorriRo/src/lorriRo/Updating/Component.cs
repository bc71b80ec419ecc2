/*
 * Holds one update component: an XML-serialized record of a directory, a file list, a name and a
 * publish date, plus a parent group that is linked at runtime and not serialized. Version is
 * worked out on first read and cached. It prefers the version of a group-specific version file,
 * then the first file that has any version, then the formatted publish date. Size adds up the
 * sizes of the files. A static map is built once; V8ComponentName and V8ComponentDir search it in
 * reverse, turning a component Name found among its values into the key that lists it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace lorriRo.Updating
{
    #region Component and ComponentGroup Classes

    // Component object used for components of data updates defined in the updater.xml file.
    // these update components are grouped by groups defined by the ComponentGroup object.
    public class Component
    {
        /// <summary>
        /// Excluded from XML, so after deserialization this stays null until the three-argument
        /// constructor or other code sets it; while null, Version skips the group-specific version
        /// file and goes straight to its fallbacks.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        
        public ComponentGroup ParentComponentGroup;

        /// <summary>
        /// Compared exactly and case-sensitively against four directory names in V8ComponentDir;
        /// any other value, including null, falls through to the name lookup there.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute]
        public string ComponentDir;
        
        /// <summary>
        /// Starts as an empty list so that Size and Version can loop over it without a null check
        /// when a component has no files; Size is then 0 and Version can only come from
        /// DatePublished.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute]
        public List<ComponentFile> Files = new List<ComponentFile>();

        private string _name;

        /// <summary>
        /// Name is the value matched exactly, case-sensitively, against the map's value arrays by
        /// V8ComponentName and V8ComponentDir.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute]
        public String Name
        {
            get { return _name; }
            set { _name = value; }
        }
        /// <summary>
        /// Left at DateTime.MinValue when not set; Version uses it only when it is later than that,
        /// so an unset date never becomes a version string.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute]
        public DateTime DatePublished { get; set; }

        // string property used to cache the version string once it is determined from the first ComponentFile
        // object within the list of files for the component
        private string _version = "";
        /// <summary>
        /// Not serialized; computed from Files and the parent group and cached in _version.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public string Version
        {
            get
            {
                // An empty cache means "not yet found", so a component where every lookup fails
                // repeats the whole search on each read and returns an empty string.
                if(string.IsNullOrEmpty(_version))
                {
                    // The group-specific file is only looked for when a parent group is known.
                    if (this.ParentComponentGroup != null)
                    { 
                        string file = "";
                        // Group names are compared exactly and case-sensitively; a group named
                        // anything other than these four leaves file empty, and the search by file
                        // name is skipped.
                        if (this.ParentComponentGroup.GroupName == "weather")
                            file = "weatherversion.txt";
                        else if (this.ParentComponentGroup.GroupName == "software")
                            file = "softwareversion.txt";
                        else if (this.ParentComponentGroup.GroupName == "data")
                            file = "dataversion.txt";
                        else if (this.ParentComponentGroup.GroupName == "staticdata")
                            file = "staticdataversion.txt";

                        // Only the file names are lowercased, and the target names are already
                        // lowercase, so a file listed as "DataVersion.txt" in a "data" group still
                        // matches.
                        if (file != "")
                        { 
                            foreach (ComponentFile cf in Files)
                            {
                                // The first matching file wins even if its Version is empty; in
                                // that case the cache stays empty and the next fallback runs.
                                if (cf.FileName.ToLower() == file)
                                {
                                    _version = cf.Version;
                                    break;
                                }
                            }
                        }
                    }

                    // Fallback: the first file in list order with a non-empty Version, whatever
                    // its name.
                    if (string.IsNullOrEmpty(_version))
                    { 
                        foreach (ComponentFile cf in Files)
                        {
                            if (!string.IsNullOrEmpty(cf.Version))
                            {
                                _version = cf.Version;
                                break;
                            }
                        }
                    }

                    // Last fallback: the publish date as zero-padded month-day-four-digit-year
                    // with dashes, used only when no file supplied a version.
                    if(string.IsNullOrEmpty(_version) && DatePublished > DateTime.MinValue)
                        _version = DatePublished.ToString("MM-dd-yyyy");
                }
                // Can be an empty string when there are no versioned files and no publish date.
                return _version;
            }
            // Overrides the computed value; assigning null or an empty string clears the cache, so
            // the next read runs the search again.
            set { _version = value; }
        }

        // property to retrieve the total filesize of all files in this update component
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public long Size
        {
            // Recomputed on every read; nothing is cached, so it reflects the current contents of
            // Files.
            get
            {
                // Summed in a long so that many large files add up without 32-bit overflow; an
                // empty Files list gives 0.
                long _size = 0;
                foreach (ComponentFile cf in this.Files)
                    _size += cf.Filesize;

                return _size;
            }
        }

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to create instances; components
        /// made this way have no parent group until one is assigned.
        /// </summary>
        public Component()
        { }

        /// <summary>
        /// For components built in code: it links the parent group at once, so Version can use the
        /// group-specific version file from the start.
        /// </summary>
        public Component(string name, string componentDir, ComponentGroup parent)
        {
            this.ParentComponentGroup = parent;
            this.Name = name;
            this.ComponentDir = componentDir;
        }

        /// <summary>
        /// Cache for the map below; stays null until V8toV9ComponentMap is first read.
        /// </summary>
        private static Dictionary<string, string[]> _internal = null;
        /// <summary>
        /// Built on first access and reused after that. Each key is a name and each value is an
        /// array of one or more component names, for example "enr_akl04" lists six. Dictionary.Add
        /// throws on a duplicate key, so adding an entry whose key already exists makes the first
        /// read of this property throw.
        /// </summary>
        public static Dictionary<string, string[]> V8toV9ComponentMap
        {
            get
            {
                // A single null check decides whether the whole table has to be filled.
                if (_internal == null)
                {
                    _internal = new Dictionary<string, string[]>();

                    // The first entry lists two values, so a component named either
                    // "sec_akhawaiian_islands" or "tac_akhonolulu_inset" reports
                    // "hawaiian_islands" as its V8ComponentName.
                    _internal.Add("hawaiian_islands", new string[2] { "sec_akhawaiian_islands", "tac_akhonolulu_inset" });
                    _internal.Add("albuquerque", new string[1] { "sec_albuquerque" });
                    _internal.Add("anchorage", new string[1] { "sec_akanchorage" });
                    _internal.Add("atlanta", new string[1] { "sec_atlanta" });
                    _internal.Add("bethel", new string[1] { "sec_akbethel" });
                    _internal.Add("billings", new string[1] { "sec_billings" });
                    _internal.Add("brownsville", new string[1] { "sec_brownsville" });
                    _internal.Add("cape_lisburne", new string[1] { "sec_akcape_lisburne" });
                    _internal.Add("charlotte", new string[1] { "sec_charlotte" });
                    _internal.Add("cheyenne", new string[1] { "sec_cheyenne" });
                    _internal.Add("chicago", new string[1] { "sec_chicago" });
                    _internal.Add("cincinnati", new string[1] { "sec_cincinnati" });
                    _internal.Add("cold_bay", new string[1] { "sec_akcold_bay" });
                    _internal.Add("dallas-ft_worth", new string[1] { "sec_dallas_ft_worth" });
                    _internal.Add("dawson", new string[1] { "sec_akdawson" });
                    _internal.Add("denver", new string[1] { "sec_denver" });
                    _internal.Add("detroit", new string[1] { "sec_detroit" });
                    _internal.Add("dutch_harbor", new string[1] { "sec_akdutch_harbor" });
                    _internal.Add("el_paso", new string[1] { "sec_el_paso" });
                    _internal.Add("fairbanks", new string[1] { "sec_akfairbanks" });
                    _internal.Add("great_falls", new string[1] { "sec_great_falls" });
                    _internal.Add("green_bay", new string[1] { "sec_green_bay" });
                    _internal.Add("halifax", new string[1] { "sec_halifax" });
                    _internal.Add("houston", new string[1] { "sec_houston" });
                    _internal.Add("jacksonville", new string[1] { "sec_jacksonville" });
                    _internal.Add("juneau", new string[1] { "sec_akjuneau" });
                    _internal.Add("kansas_city", new string[1] { "sec_kansas_city" });
                    _internal.Add("ketchikan", new string[1] { "sec_akketchikan" });
                    _internal.Add("klamath_falls", new string[1] { "sec_klamath_falls" });
                    _internal.Add("kodiak", new string[1] { "sec_akkodiak" });
                    _internal.Add("lake_huron", new string[1] { "sec_lake_huron" });
                    _internal.Add("las_vegas", new string[1] { "sec_las_vegas" });
                    _internal.Add("los_angeles", new string[1] { "sec_los_angeles" });
                    _internal.Add("mcgrath", new string[1] { "sec_akmcgrath" });
                    _internal.Add("memphis", new string[1] { "sec_memphis" });
                    _internal.Add("miami", new string[1] { "sec_miami" });
                    _internal.Add("montreal", new string[1] { "sec_montreal" });
                    _internal.Add("new_orleans", new string[1] { "sec_new_orleans" });
                    _internal.Add("new_york", new string[1] { "sec_new_york" });
                    _internal.Add("nome", new string[1] { "sec_aknome" });
                    _internal.Add("omaha", new string[1] { "sec_omaha" });
                    _internal.Add("phoenix", new string[1] { "sec_phoenix" });
                    _internal.Add("point_barrow", new string[1] { "sec_akpoint_barrow" });
                    _internal.Add("salt_lake_city", new string[1] { "sec_salt_lake_city" });
                    _internal.Add("san_antonio", new string[1] { "sec_san_antonio" });
                    _internal.Add("san_francisco", new string[1] { "sec_san_francisco" });
                    _internal.Add("seattle", new string[1] { "sec_seattle" });
                    _internal.Add("seward", new string[1] { "sec_akseward" });
                    _internal.Add("st_louis", new string[1] { "sec_st_louis" });
                    _internal.Add("twin_cities", new string[1] { "sec_twin_cities" });
                    _internal.Add("washington", new string[1] { "sec_washington" });
                    _internal.
                    Add("western_aleutian_islands_east", new string[1] { "sec_akaleutian_islands_e" });
                    _internal.
                    Add("western_aleutian_islands_west", new string[1] { "sec_akaleutian_islands_w" });
                    _internal.Add("whitehorse", new string[1] { "sec_akwhitehorse" });
                    _internal.Add("wichita", new string[1] { "sec_wichita" });
                    // Entries with the "_tac" suffix keep their keys distinct from the same city's
                    // "sec_" entry, e.g. "atlanta" against "atlanta_tac".
                    _internal.Add("anchorage_tac", new string[1] { "tac_anchorage" });
                    _internal.Add("atlanta_tac", new string[1] { "tac_atlanta" });
                    _internal.Add("baltimore-washington_tac", new string[1] { "tac_baltimore_washington" });
                    _internal.Add("boston_tac", new string[1] { "tac_boston" });
                    _internal.Add("charlotte_tac", new string[1] { "tac_charlotte" });
                    _internal.Add("chicago_tac", new string[1] { "tac_chicago" });
                    _internal.Add("cincinnati_tac", new string[1] { "tac_cincinnati" });
                    _internal.Add("cleveland_tac", new string[1] { "tac_cleveland" });
                    _internal.Add("colorado_springs_tac", new string[1] { "tac_colorado_springs" });
                    _internal.Add("dallas-ft_worth_tac", new string[1] { "tac_dallas_ft_worth" });
                    _internal.Add("denver_tac", new string[1] { "tac_denver" });
                    _internal.Add("detroit_tac", new string[1] { "tac_detroit" });
                    _internal.Add("fairbanks_tac", new string[1] { "tac_fairbanks" });
                    _internal.Add("grandcanyon", new string[1] { "tac_grand_canyon" });
                    _internal.Add("houston_tac", new string[1] { "tac_houston" });
                    _internal.Add("kansas_city_tac", new string[1] { "tac_kansas_city" });
                    _internal.Add("las_vegas_tac", new string[1] { "tac_las_vegas" });
                    _internal.Add("los_angeles_tac", new string[1] { "tac_los_angeles" });
                    _internal.Add("memphis_tac", new string[1] { "tac_memphis" });
                    _internal.Add("miami_tac", new string[1] { "tac_miami" });
                    _internal.Add("minneapolis-st_paul_tac", new string[1] { "tac_minneapolis_st_paul" });
                    _internal.Add("new_orleans_tac", new string[1] { "tac_new_orleans" });
                    _internal.Add("new_york_tac", new string[1] { "tac_new_york" });
                    _internal.Add("orlando_tac", new string[1] { "tac_orlando" });
                    _internal.Add("philadelphia_tac", new string[1] { "tac_philadelphia" });
                    _internal.Add("phoenix_tac", new string[1] { "tac_phoenix" });
                    _internal.Add("pittsburgh_tac", new string[1] { "tac_pittsburgh" });
                    _internal.Add("puerto_rico-vi_tac", new string[1] { "tac_puerto_rico" });
                    _internal.Add("salt_lake_city_tac", new string[1] { "tac_salt_lake_city" });
                    _internal.Add("san_diego_tac", new string[1] { "tac_san_diego" });
                    _internal.Add("san_francisco_tac", new string[1] { "tac_san_francisco" });
                    _internal.Add("seattle_tac", new string[1] { "tac_seattle" });
                    _internal.Add("st_louis_tac", new string[1] { "tac_st_louis" });
                    _internal.Add("tampa_tac", new string[1] { "tac_tampa" });
                    // These keys end in "_wac", and each value reverses that: "cc-8_wac" maps to
                    // "wac_cc-8".
                    _internal.Add("cc-8_wac", new string[1] { "wac_cc-8" });
                    _internal.Add("cc-9_wac", new string[1] { "wac_cc-9" });
                    _internal.Add("cd-10_wac", new string[1] { "wac_cd-10" });
                    _internal.Add("cd-11_wac", new string[1] { "wac_cd-11" });
                    _internal.Add("cd-12_wac", new string[1] { "wac_cd-12" });
                    _internal.Add("ce-12_wac", new string[1] { "wac_ce-12" });
                    _internal.Add("ce-13_wac", new string[1] { "wac_ce-13" });
                    _internal.Add("ce-15_wac", new string[1] { "wac_ce-15" });
                    _internal.Add("cf-16_wac", new string[1] { "wac_cf-16" });
                    _internal.Add("cf-17_wac", new string[1] { "wac_cf-17" });
                    _internal.Add("cf-18_wac", new string[1] { "wac_cf-18" });
                    _internal.Add("cf-19_wac", new string[1] { "wac_cf-19" });
                    _internal.Add("cg-18_wac", new string[1] { "wac_cg-18" });
                    _internal.Add("cg-19_wac", new string[1] { "wac_cg-19" });
                    _internal.Add("cg-20_wac", new string[1] { "wac_cg-20" });
                    _internal.Add("cg-21_wac", new string[1] { "wac_cg-21" });
                    _internal.Add("ch-22_wac", new string[1] { "wac_ch-22" });
                    _internal.Add("ch-23_wac", new string[1] { "wac_ch-23" });
                    _internal.Add("ch-24_wac", new string[1] { "wac_ch-24" });
                    _internal.Add("ch-25_wac", new string[1] { "wac_ch-25" });
                    _internal.Add("cj-26_wac", new string[1] { "wac_cj-26" });
                    _internal.Add("cj-27_wac", new string[1] { "wac_cj-27" });
                    // Several values share one key here, so "enrlow_akl01north" and
                    // "enrlow_akl01south" both resolve to "enr_akl01".
                    _internal.
                    Add("enr_akl01", new string[3] { "enrlow_akl01central", "enrlow_akl01north", "enrlow_akl01south" });
                    _internal.
                    Add("enr_akl02_central", new string[1] { "enrlow_akl02central" });
                    _internal.Add("enr_akl02_east", new string[1] { "enrlow_akl02east" });
                    _internal.Add("enr_akl02_west", new string[1] { "enrlow_akl02west" });
                    _internal.Add("enr_akl03", new string[4] { "enrlow_akl03a", "enrlow_akl03b", "enrlow_akl03c", "enrlow_akl03d" });
                    _internal.
                    Add("enr_akl04", new string[6] { "enrlow_akl04a", "enrlow_akl04b", "enrlow_akl04c", "enrlow_akl04d", "enrlow_akl04e", "enrlow_akl04f" });
                    // Most entries pair one value with one key. "enr_l03" has two values
                    // ("enrlow_l03n" and "enrlow_l03s"), while "enr_l06n" and "enr_l06s" are
                    // separate keys.
                    _internal.Add("enr_l01", new string[1] { "enrlow_l01" });
                    _internal.Add("enr_l02", new string[1] { "enrlow_l02" });
                    _internal.Add("enr_l03", new string[2] { "enrlow_l03n", "enrlow_l03s" });
                    _internal.Add("enr_l04", new string[1] { "enrlow_l04" });
                    _internal.Add("enr_l05", new string[1] { "enrlow_l05" });
                    _internal.Add("enr_l06n", new string[1] { "enrlow_l06n" });
                    _internal.Add("enr_l06s", new string[1] { "enrlow_l06s" });
                    _internal.Add("enr_l07", new string[1] { "enrlow_l07" });
                    _internal.Add("enr_l08", new string[1] { "enrlow_l08" });
                    _internal.Add("enr_l09", new string[1] { "enrlow_l09" });
                    _internal.Add("enr_l10", new string[1] { "enrlow_l10" });
                    _internal.Add("enr_l11", new string[1] { "enrlow_l11" });
                    _internal.Add("enr_l12", new string[1] { "enrlow_l12" });
                    _internal.Add("enr_l13", new string[1] { "enrlow_l13" });
                    _internal.Add("enr_l14", new string[1] { "enrlow_l14" });
                    _internal.Add("enr_l15", new string[1] { "enrlow_l15" });
                    _internal.Add("enr_l16", new string[1] { "enrlow_l16" });
                    _internal.Add("enr_l17", new string[1] { "enrlow_l17" });
                    _internal.Add("enr_l18", new string[1] { "enrlow_l18" });
                    _internal.Add("enr_l19", new string[1] { "enrlow_l19" });
                    _internal.Add("enr_l20", new string[1] { "enrlow_l20" });
                    _internal.Add("enr_l21", new string[1] { "enrlow_l21" });
                    _internal.Add("enr_l22", new string[1] { "enrlow_l22" });
                    _internal.Add("enr_l23", new string[1] { "enrlow_l23" });
                    _internal.Add("enr_l24", new string[1] { "enrlow_l24" });
                    _internal.Add("enr_l25", new string[1] { "enrlow_l25" });
                    _internal.Add("enr_l26", new string[1] { "enrlow_l26" });
                    _internal.Add("enr_l27", new string[1] { "enrlow_l27" });
                    _internal.Add("enr_l28", new string[1] { "enrlow_l28" });
                    _internal.Add("enr_l29", new string[1] { "enrlow_l29" });
                    _internal.Add("enr_l30", new string[1] { "enrlow_l30" });
                    _internal.Add("enr_l31", new string[1] { "enrlow_l31" });
                    _internal.Add("enr_l32", new string[1] { "enrlow_l32" });
                    _internal.Add("enr_l33", new string[1] { "enrlow_l33" });
                    _internal.Add("enr_l34", new string[1] { "enrlow_l34" });
                    // Two keys point at similar names that differ only in their final letter:
                    // "enrlow_l35-36e" resolves to "enr_l35" and "enrlow_l35-36w" to "enr_l36".
                    _internal.Add("enr_l35", new string[1] { "enrlow_l35-36e" });
                    _internal.Add("enr_l36", new string[1] { "enrlow_l35-36w" });
                }
                // Every Component shares this one dictionary instance, so any change a caller
                // makes to it is seen by all lookups.
                return _internal;
            }
        }

        /// <summary>
        /// Reverse lookup that scans each key's value array in turn and returns the first key whose
        /// array contains Name. For example, Name "enrlow_l03s" gives "enr_l03". With no match,
        /// Name is returned unchanged. The whole map is scanned on every read.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public string V8ComponentName
        {
            get
            {
                foreach( KeyValuePair<string, string[]> kvp in Component.V8toV9ComponentMap )
                {
                    foreach (string srv in kvp.Value)
                    {
                        // An exact, case-sensitive comparison, so "ENRLOW_L01" would not match
                        // "enrlow_l01" and would be returned as it stands.
                        if(this.Name == srv)
                        return kvp.Key;  
                    }
                }

                return this.Name;
            }
        }
        /// <summary>
        /// For four directory names this returns a fixed directory name; for example "vfrsec" gives
        /// "sectionals".
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public string V8ComponentDir
        {
            get
            {
                // Compared exactly and case-sensitively; a null ComponentDir matches none of these
                // and takes the else branch.
                if (ComponentDir == "enrlow")
                    return "lowenroute";
                else if (ComponentDir == "vfrsec")
                    return "sectionals";
                else if (ComponentDir == "vfrtac")
                    return "tac";
                else if (ComponentDir == "vfrwac")
                    return "wac";
                else
                {
                    // For any other directory it runs the same reverse map search as
                    // V8ComponentName and returns the matching key, or Name itself, rather than a
                    // directory name.
                    foreach (KeyValuePair<string, string[]> kvp in Component.V8toV9ComponentMap)
                    {
                        foreach (string srv in kvp.Value)
                        {
                            if (this.Name == srv)
                                return kvp.Key;
                        }
                    }

                    return this.Name;
                }
            }
        }
    }
    #endregion
}
