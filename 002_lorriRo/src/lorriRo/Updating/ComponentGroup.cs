using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml.Serialization;
// updating library namespace

namespace lorriRo.Updating
{
    /// <summary>
    /// A named bundle of Components that the user can select. The server sends a short group name
    /// that maps by list index onto GroupCode.
    /// </summary>
    public class ComponentGroup
    {
        #region types and constants
        /// <summary>
        /// This list is used to build the Component groups as they come in with short names from the server XML
        /// These names should map to the GroupCodes
        /// </summary>
        private static List<string> GroupCodeNames = new List<string>
                             {
		                        "none", // XML group name conversion map index 0
		                        "startup",  // XML group name conversion map index 1
		                        "product",  // XML group name conversion map index 2
		                        "basemap", // XML group name conversion map index 3
				                "background",  // XML group name conversion map index 4
				                "soundpac",  // XML group name conversion map index 5
				                "voicepac", // XML group name conversion map index 6
				                "demo", // XML group name conversion map index 7
				                "softrunwy", // XML group name conversion map index 8
				                "enrhigh", // XML group name conversion map index 9
				                "enrhigh60", // XML group name conversion map index 10
				                "europe", // XML group name conversion map index 11
				                "wtmap", // XML group name conversion map index 12
				                "custommaps", // XML group name conversion map index 13
				                "plates", // XML group name conversion map index 14
				                "plates60" // XML group name conversion map index 15
                             };

	    /// <summary>
	    /// Display names indexed by (int)Code. This array has one more entry than GroupCodeNames
	    /// ("Approach Plates" appears twice), so from index 13 on the two arrays do not line up by
	    /// name.
	    /// </summary>
	    private static string[] GroupCodeNames2 = new string[]
                        {
		                        "None", 
		                        "Startup", 
                                "Product",
                                "Basemap", 
		                        "Backgrounds", 
		                        "Sound Pack", 
		                        "Voice Pack",
		                        "Demo",
		                        "Soft Runways",
		                        "Enroute High",
		                        "Enroute High 60th",
		                        "Europe",
		                        "Weather Maps",
		                        "Approach Plates",
		                        "Approach Plates",
                                "Approach Plates 60th"
	                    };

        /// <summary>
        /// Empty constructor
        /// </summary>
        public ComponentGroup()
        {
        }
        /// <summary>
        /// OVERLOADED - Constructor.  Used when creating a new ComponentGroup intentionally.
        /// </summary>
        /// <param name="code">GroupCode</param>
        public ComponentGroup(GroupCode code)
        {
            Code = code;
        }
        #endregion
        #region Public Methods
        /// <summary>
        /// Overrides ToString() and returns the GroupName and Size of each ComponentGroup Object
        /// </summary>
        /// <returns>A string representing the ComponentGroup object</returns>
        public override string ToString()
        {
            // Size is rounded up to whole KB, the same as the file display.
            return "Group Name = " + this.GroupName + ", Size KB = " + (Size+1023)/1024;
        }

        /// <summary>
        /// GroupCode Override
        /// </summary>
        [XmlElement()]
        public string GroupName
        {
            get
            {
                if(groupname == null)
                {
                    groupname = Code.ToString();
                }
                return groupname;
            }
            set
            {
                // Names are lower-cased before lookup, so "BaseMap" from XML matches "basemap".
                // Any unlisted name falls to _Unknown while keeping its text. A null value throws.
                groupname = value.ToLower();
                int idx = ComponentGroup.GroupCodeNames.IndexOf(groupname);
                if (idx >= 0)
                {
                    groupCode = (GroupCode)(idx);
                }
                else
                {
                    groupCode = GroupCode._Unknown;
                }
            }
        }
        /// <summary>
        /// Returns/sets the GroupCode of the ComponentGroup.
        /// </summary>
        public GroupCode Code
        {
            get { return groupCode; }
            set
            {
                groupCode = value;
                // Throws if the code's value is outside the name list, for example a negative or
                // unknown enum value.
                groupname = ComponentGroup.GroupCodeNames[(int)groupCode];
            }
        }
        /// <summary>
        /// Returns the display name of the ComponentGroup.
        /// </summary>
        public string DisplayName
        {
            get { return GetDisplayName(); }
        }

        /// <summary>
        /// Returns a bool indicating whether or not the group is selected.
        /// </summary>
        [XmlIgnore]
        public bool IsSelected {
            get {
                // IsAlwaysSelected overrides the stored flag, so setting false has no visible
                // effect for mandatory groups.
                return isSelected || IsAlwaysSelected;
            }
            set {
                isSelected = value;  
            }
        }
        /// <summary>
        /// Returns the total size of the component group (server specified)
        /// </summary>
        public long Size
        {
            // Recomputed on every access from the server sizes of the components; no caching.
            get
            {
                long Size = 0;
                foreach (Component cp in Components)
                {
                    Size += cp.Size;
                }
                return Size;
            }
        }

        /// <summary>
        /// Returns the total size of all files in this group that exist locally.
        /// </summary>
        public long LocalSize
        {
            get
            {
                long Size = 0;
                foreach (Component cp in Components)
                {
                    Size += cp.LocalSize;
                }
                return Size; ;
            }
        }
        #endregion
        #region Public Methods
        /// <summary>
        /// Returns the component if it already exists, or adds a new component if the component specified by 
        /// the arguments does not exist.
        /// </summary>
        /// <param name="componentName">The name of the component to return or add if it doesn't exist.</param>
        /// <param name="componentDir">The directory path of the component.</param>
        /// <returns>The component.</returns>
        public Component GetOrCreateComponent(string componentName, string componentDir)
        {
            // Matches by name only; componentDir is used only when a new component is created, so
            // an existing component keeps its original directory.
            foreach (Component cp in Components)
            {
                if (cp.Name == componentName)
                {
                    return cp;
                }
            }
            Component c = new Component(componentName, componentDir, this);
            Components.Add(c);
            return c;
        }
        /// <summary>
        /// Returns the specified component if it exists in this group.
        /// </summary>
        /// <param name="componentName">The name of the component.</param>
        /// <param name="componentDir">The directory path of the component.</param>
        /// <returns>The component or null is returned if the component doesn't exist.</returns>
        public Component GetComponent(string componentName, string componentDir)
        {
            foreach (Component cp in Components)
            {
                if (cp.Name == componentName)
                {
                    return cp;
                }
            }
            return null;
        }
        #endregion
        #region Serialized/Dynamic Properties
        [XmlIgnore]
        public bool IsAlwaysSelected=false; // manually set to always selected
        [XmlIgnore]
        public bool IsAlwaysDownloaded = false; // manually set to always download included even if identital file exist locally
        [XmlIgnore]
        public bool HasStateAssociations = false; // indicates that at least one component has associations
        private String groupname;
        private GroupCode groupCode;
        /// <summary>
        /// Defaults to true, so every group starts selected until the user clears it.
        /// </summary>
        private bool isSelected=true; // indicates if this group has been selected to install - default to true for mandatory groups
        /// <summary>
        /// All serialized Component objects
        /// </summary>
        [XmlArray(), XmlArrayItem("Component")]
        public List<Component> Components = new List<Component>();
        #endregion

        /// <summary>
        /// Need this to determine if the group is an Enr-high or plates group
        /// </summary>
        internal bool RequiresEnrolment
        {
            get
            {
				// EnrHigh, EnrHigh60 and Plates need enrolment; Plates60 does not.
				GroupCode gc = Code;
				switch (gc)
				{
					case GroupCode.EnrHigh:
					case GroupCode.EnrHigh60:
						return true;
				}
				return Code == GroupCode.Plates;
            }
        }
        #region Private methods
        /// <summary>
        /// This method returns the group name for ComponentGroup objects that are NOT of type GroupCode.Unknown
        /// </summary>
        /// <returns>the group name</returns>
        public string GetDisplayName()
        {
            // Relies on enum ordering: only codes above Unknown get a friendly name, and
            // everything else falls back to the raw group name from XML.
            if(Code>GroupCode.Unknown)
            {
                return ComponentGroup.GroupCodeNames2[(int)Code];
            }
            else
            {
                return this.GroupName;
            }
        }
        #endregion
    }
}
