/*
 * Builds a mapping from manifest components to the state codes they belong to, and indexes every
 * associated component under each of its states in ComponentsBySingleState.
 * AssignStateAssociations drives the sequence. AssignPresets rebuilds the preset state groups and
 * the per-state lists, and fills five name-to-states tables. AssignAssociation then attaches those
 * tables to the components of five named groups, and ApplyAssociation derives a state from the
 * component names of three more groups. The Fill methods pass data to RegisterAssociations only
 * through the static currentList, namePrefix and nameSuffix fields, so each Fill sets them before
 * registering.
 */
using System;
using System.Collections.Generic;
using lorriRo;
using lorriRo.Updating;

internal class StateMembershipMap
{
	/// <summary>
	/// Keys are full component names (prefix, looked-up name, suffix) and values the states each
	/// component belongs to; filled by FillPrimaryLists and applied to a group by
	/// AssignAssociation.
	/// </summary>
	public static Dictionary<string, StateCode[]> PrimaryStateLists = new Dictionary<string, StateCode[]>();

	/// <summary>
	/// Same shape as PrimaryStateLists; filled by FillSecondaryLists.
	/// </summary>
	public static Dictionary<string, StateCode[]> SecondaryStateLists = new Dictionary<string, StateCode[]>();

	/// <summary>
	/// Same shape; filled by FillTertiaryLists, whose keys use three different prefixes.
	/// </summary>
	public static Dictionary<string, StateCode[]> TertiaryStateLists = new Dictionary<string, StateCode[]>();

	/// <summary>
	/// Same shape; filled by FillQuaternaryLists.
	/// </summary>
	public static Dictionary<string, StateCode[]> QuaternaryStateLists = new Dictionary<string, StateCode[]>();

	/// <summary>
	/// Same shape; filled by FillQuinaryLists.
	/// </summary>
	public static Dictionary<string, StateCode[]> QuinaryStateLists = new Dictionary<string, StateCode[]>();

	/// <summary>
	/// One list per StateCode, indexed by the enum's integer value; a component with several
	/// memberships appears in the list of each of its states. Every state value used as an index
	/// here must be below 55. After ResetTables the slots are null until AssignPresets creates the
	/// lists.
	/// </summary>
	public static List<Component>[] ComponentsBySingleState = new List<Component>[55];

	/// <summary>
	/// Maps each state in a preset group to that group's shared array. For example, after
	/// AddPresetGroup(VT, NH), both VT and NH map to the same {VT, NH} array instance.
	/// </summary>
	public static Dictionary<StateCode, StateCode[]> StateMembershipLookup = new Dictionary<StateCode, StateCode[]>();

	/// <summary>
	/// Target dictionary for RegisterAssociations. It is null until the first Fill method sets it,
	/// and each Fill must set it before registering anything.
	/// </summary>
	private static Dictionary<string, StateCode[]> currentList;

	/// <summary>
	/// Prepended to every name registered while it is set. A Fill method may change it partway
	/// through, which affects only the registrations that follow.
	/// </summary>
	private static string namePrefix = "";

	private static string nameSuffix = "";

	/// <summary>
	/// The order matters: AssignPresets must run first because both association passes append to
	/// the per-state lists it creates and read the preset groups it builds.
	/// </summary>
	public static void AssignStateAssociations(Manifest m)
	{
		// A nonempty primary table means the associations were already built. Returning here
		// avoids appending every component to the per-state lists a second time; call ResetTables
		// to force a rebuild.
		if (PrimaryStateLists.Count != 0)
		{
			return;
		}
		AssignPresets();
		// Each call pairs one prebuilt table with the manifest group found under the looked-up
		// name.
		AssignAssociation(m, StringTable.Lookup(89455), PrimaryStateLists);
		AssignAssociation(m, StringTable.Lookup(89493), SecondaryStateLists);
		AssignAssociation(m, StringTable.Lookup(89408), TertiaryStateLists);
		AssignAssociation(m, StringTable.Lookup(89421), QuaternaryStateLists);
		AssignAssociation(m, StringTable.Lookup(89428), QuinaryStateLists);
		// An empty prefix means the whole component name is parsed as a state; the next two calls
		// strip a prefix whose length is that of the second looked-up string.
		ApplyAssociation(m, StringTable.Lookup(89435), "");
		ApplyAssociation(m, StringTable.Lookup(89372), StringTable.Lookup(43891));
		ApplyAssociation(m, StringTable.Lookup(89462), StringTable.Lookup(82437));
	}

	/// <summary>
	/// Replaces the five tables and the per-state array but leaves StateMembershipLookup alone;
	/// AssignPresets clears that itself on the next build.
	/// </summary>
	public static void ResetTables()
	{
		PrimaryStateLists.Clear();
		PrimaryStateLists = new Dictionary<string, StateCode[]>();
		QuaternaryStateLists.Clear();
		QuaternaryStateLists = new Dictionary<string, StateCode[]>();
		QuinaryStateLists.Clear();
		QuinaryStateLists = new Dictionary<string, StateCode[]>();
		SecondaryStateLists.Clear();
		SecondaryStateLists = new Dictionary<string, StateCode[]>();
		TertiaryStateLists.Clear();
		TertiaryStateLists = new Dictionary<string, StateCode[]>();
		// The new array holds 55 nulls, so AssignPresets must run before anything indexes into it;
		// AssignStateAssociations guarantees this order.
		ComponentsBySingleState = new List<Component>[55];
	}

	/// <summary>
	/// For each component in the named group, drops the first prefix.Length characters of its name
	/// and parses the rest case-insensitively as a StateCode. For example, with a four-character
	/// prefix, a name of those four characters followed by "tx" parses as StateCode.TX.
	/// </summary>
	private static void ApplyAssociation(Manifest m, string groupName, string prefix)
	{
		ComponentGroup componentGroup = m.GetGroupByName(groupName);
		// A missing group is logged and skipped, and the caller goes on to the remaining groups.
		if (componentGroup == null)
		{
			Log.Error(StringTable.Lookup(82440), groupName);
			return;
		}
		// The group is marked even if none of its components yields a state.
		componentGroup.HasStateAssociations = true;
		int prefixLength = prefix.Length;
		foreach (Component component in componentGroup.Components)
		{
			try
			{
				// Only the prefix length is used; the name is not checked to start with the
				// prefix. A name shorter than the prefix makes Substring throw, and the catch
				// below handles it.
				string stateName = prefixLength > 0 ? component.Name.Substring(prefixLength) : component.Name;
				// A component whose remaining name equals this looked-up string is skipped without
				// a log entry.
				if (stateName == StringTable.Lookup(82537))
				{
					continue;
				}
				// Enum.Parse throws for a name that is not a StateCode member, so such components
				// fall into the catch and get no membership.
				StateCode stateCode = (StateCode)Enum.Parse(typeof(StateCode), stateName, true);
				StateCode[] value;
				// A state that belongs to a preset group brings in the whole group. For example,
				// on a non-compact layout, parsing VT gives the component the shared {VT, NH}
				// array and lists it under both VT and NH.
				if (StateMembershipLookup.TryGetValue(stateCode, out value))
				{
					component.StateMemberships = value;
					foreach (StateCode state in value)
					{
						ComponentsBySingleState[(int)state].Add(component);
					}
				}
				else
				{
					// A state outside every preset group gives a single membership and a single
					// list entry.
					component.SingleStateMembership = stateCode;
					ComponentsBySingleState[(int)stateCode].Add(component);
				}
			}
			catch (Exception ex)
			{
				// A failure affects only this component; it is logged and the loop continues with
				// the next one.
				Log.ErrorLimited(StringTable.Lookup(82540), component, ex);
			}
		}
	}

	/// <summary>
	/// For each key in the prebuilt table, looks up the component of that name in the group. When
	/// the component exists, the method adds it to the list of every state in the key's array and
	/// sets its StateMemberships. Keys with no matching component are skipped silently. Unlike
	/// ApplyAssociation, this loop has no try block, so any exception here reaches
	/// AssignStateAssociations.
	/// </summary>
	private static void AssignAssociation(Manifest m, string groupName, Dictionary<string, StateCode[]> associationSet)
	{
		ComponentGroup componentGroup = m.GetGroupByName(groupName);
		if (componentGroup == null)
		{
			Log.Error(StringTable.Lookup(82604), groupName);
			return;
		}
		componentGroup.HasStateAssociations = true;
		foreach (KeyValuePair<string, StateCode[]> item in associationSet)
		{
			string key = item.Key;
			StateCode[] value = item.Value;
			// Returns null when the group has no component with this key, which the check below
			// relies on.
			Component component = componentGroup.GetComponent(key, groupName);
			if (component != null)
			{
				foreach (StateCode state in value)
				{
					ComponentsBySingleState[(int)state].Add(component);
				}
				// The component receives a reference to the same array stored in the table, not a
				// copy, so every holder sees one shared instance.
				component.StateMemberships = value;
			}
		}
	}

	/// <summary>
	/// Rebuilds the preset groups, then creates or empties the 55 per-state lists. It fills the
	/// five tables only if the primary table is empty.
	/// </summary>
	private static void AssignPresets()
	{
		// Cleared first because AddPresetGroup uses Dictionary.Add, which throws if a key is
		// already present from an earlier build.
		StateMembershipLookup.Clear();
		// The layout flag chooses the groupings. The compact layout merges more states into fewer,
		// larger groups, for example VT, NH, CT, MA, RI and ME as one group of six, while the
		// other layout splits them into {VT, NH} and {CT, MA, RI}.
		if (Constants.IsCompactLayout)
		{
			AddPresetGroup(StateCode.VT, StateCode.NH, StateCode.CT, StateCode.MA, StateCode.RI, StateCode.ME);
			AddPresetGroup(StateCode.NJ, StateCode.MD, StateCode.DE, StateCode.DC);
			AddPresetGroup(StateCode.WV, StateCode.VA);
		}
		else
		{
			AddPresetGroup(StateCode.VT, StateCode.NH);
			AddPresetGroup(StateCode.CT, StateCode.MA, StateCode.RI);
			AddPresetGroup(StateCode.MD, StateCode.DE, StateCode.DC);
		}
		// This group is added under both layouts.
		AddPresetGroup(StateCode.FL, StateCode.VI, StateCode.PR);
		// Creates a list for any slot left null by ResetTables or by the field initializer, and
		// empties existing lists, so the association passes can append without null checks.
		for (int i = 0; i < ComponentsBySingleState.Length; i++)
		{
			List<Component> list = ComponentsBySingleState[i];
			if (list == null)
			{
				list = new List<Component>();
				ComponentsBySingleState[i] = list;
			}
			else
			{
				list.Clear();
			}
		}
		// Tables that already hold data are kept, and only the presets and per-state lists are
		// rebuilt.
		if (PrimaryStateLists.Count != 0)
		{
			return;
		}
		FillPrimaryLists();
		FillSecondaryLists();
		FillTertiaryLists();
		FillQuaternaryLists();
		FillQuinaryLists();
	}

	/// <summary>
	/// Keys every listed state to the same params array, so all members of a group share one array
	/// instance. Because Dictionary.Add is used, a state listed in two groups during one
	/// AssignPresets call throws ArgumentException.
	/// </summary>
	private static void AddPresetGroup(params StateCode[] states)
	{
		foreach (StateCode key in states)
		{
			StateMembershipLookup.Add(key, states);
		}
	}

	/// <summary>
	/// Points the shared fields at the primary table with one prefix and an empty suffix, then
	/// registers names with their states. It switches the prefix partway through for the remaining
	/// entries.
	/// </summary>
	private static void FillPrimaryLists()
	{
		currentList = PrimaryStateLists;
		namePrefix = StringTable.Lookup(85461);
		nameSuffix = "";
		RegisterAssociations(StringTable.Lookup(85390), StateCode.WA, StateCode.OR);
		RegisterAssociations(StringTable.Lookup(85398), StateCode.CA, StateCode.OR, StateCode.NV);
		RegisterAssociations(StringTable.Lookup(85004), StateCode.CA, StateCode.NV);
		RegisterAssociations(StringTable.Lookup(85018), StateCode.CA, StateCode.NV);
		RegisterAssociations(StringTable.Lookup(85372), StateCode.MT, StateCode.ID, StateCode.WY);
		RegisterAssociations(StringTable.Lookup(85320), StateCode.UT, StateCode.NV, StateCode.ID, StateCode.WY);
		RegisterAssociations(StringTable.Lookup(82666), StateCode.NV, StateCode.CA, StateCode.UT, StateCode.AZ);
		RegisterAssociations(StringTable.Lookup(82676), StateCode.AZ, StateCode.CA, StateCode.NV);
		RegisterAssociations(StringTable.Lookup(85335), StateCode.MT, StateCode.ND, StateCode.SD, StateCode.WY);
		RegisterAssociations(StringTable.Lookup(85408), StateCode.WY, StateCode.SD, StateCode.NE, StateCode.CO);
		RegisterAssociations(StringTable.Lookup(82654), StateCode.CO, StateCode.UT, StateCode.AZ, StateCode.NM);
		RegisterAssociations(StringTable.Lookup(85285), StateCode.NM, StateCode.TX);
		RegisterAssociations(StringTable.Lookup(85434), StateCode.NM, StateCode.TX);
		RegisterAssociations(StringTable.Lookup(85378), StateCode.ND, StateCode.SD, StateCode.MN);
		RegisterAssociations(StringTable.Lookup(82640), StateCode.NE, StateCode.SD, StateCode.MN, StateCode.IA, StateCode.MO);
		RegisterAssociations(StringTable.Lookup(82646), StateCode.KS, StateCode.CO, StateCode.OK, StateCode.NM);
		RegisterAssociations(StringTable.Lookup(85040), StateCode.TX, StateCode.OK);
		RegisterAssociations(StringTable.Lookup(84992), StateCode.TX);
		RegisterAssociations(StringTable.Lookup(85466), StateCode.TX);
		RegisterAssociations(StringTable.Lookup(85030), StateCode.WI, StateCode.MN, StateCode.MI);
		RegisterAssociations(StringTable.Lookup(85272), StateCode.IL, StateCode.WI, StateCode.MI, StateCode.MN, StateCode.IA, StateCode.MO, StateCode.IN);
		RegisterAssociations(StringTable.Lookup(85344), StateCode.MO, StateCode.IL, StateCode.IN, StateCode.OH, StateCode.KY, StateCode.TN);
		RegisterAssociations(StringTable.Lookup(85094), StateCode.KS, StateCode.CO, StateCode.OK, StateCode.AR, StateCode.IL);
		RegisterAssociations(StringTable.Lookup(85106), StateCode.AR, StateCode.OK, StateCode.TX, StateCode.LA, StateCode.MS, StateCode.TN, StateCode.AL);
		RegisterAssociations(StringTable.Lookup(85114), StateCode.TX, StateCode.LA, StateCode.MS);
		RegisterAssociations(StringTable.Lookup(85058), StateCode.MI);
		RegisterAssociations(StringTable.Lookup(85353), StateCode.MI, StateCode.OH, StateCode.NY, StateCode.PA, StateCode.IN);
		RegisterAssociations(StringTable.Lookup(85361), StateCode.OH, StateCode.KY, StateCode.PA, StateCode.WV, StateCode.VA, StateCode.NC, StateCode.TN, StateCode.MD, StateCode.DC);
		RegisterAssociations(StringTable.Lookup(82684), StateCode.GA, StateCode.TN, StateCode.AL, StateCode.SC, StateCode.NC);
		RegisterAssociations(StringTable.Lookup(82628), StateCode.LA, StateCode.MS, StateCode.AL, StateCode.FL, StateCode.GA);
		RegisterAssociations(StringTable.Lookup(85253), StateCode.FL, StateCode.GA);
		RegisterAssociations(StringTable.Lookup(85266), StateCode.FL);
		RegisterAssociations(StringTable.Lookup(85417), StateCode.ME);
		RegisterAssociations(StringTable.Lookup(85425), StateCode.NY, StateCode.VT, StateCode.NH, StateCode.ME);
		RegisterAssociations(StringTable.Lookup(85297), StateCode.NY, StateCode.VT, StateCode.NH, StateCode.ME, StateCode.MA, StateCode.RI, StateCode.CT, StateCode.NJ, StateCode.PA);
		RegisterAssociations(StringTable.Lookup(85306), StateCode.PA, StateCode.MD, StateCode.DC, StateCode.DE, StateCode.NJ, StateCode.WV, StateCode.VA, StateCode.NC);
		RegisterAssociations(StringTable.Lookup(85444), StateCode.NC, StateCode.SC, StateCode.GA);
		// All later registrations in this method, including the AK-only names, use this prefix
		// instead.
		namePrefix = StringTable.Lookup(85454);
		RegisterAssociations(StringTable.Lookup(85476), StateCode.HI);
		RegisterAssociations(StringTable.Lookup(85491), StateCode.HI);
		// Each of these names is mapped to StateCode.AK alone.
		RegisterAlaskaAssociations(StringTable.Lookup(85069), StringTable.Lookup(85083), StringTable.Lookup(85152), StringTable.Lookup(85159), StringTable.Lookup(85172), StringTable.Lookup(85127), StringTable.Lookup(85146), StringTable.Lookup(85223), StringTable.Lookup(85233), StringTable.Lookup(85241), StringTable.Lookup(85184), StringTable.Lookup(85193), StringTable.Lookup(85200), StringTable.Lookup(85211), StringTable.Lookup(85797), StringTable.Lookup(85804), StringTable.Lookup(85811));
	}

	/// <summary>
	/// Registers entries under three prefixes in turn. The same looked-up name can appear twice
	/// because the key includes whichever prefix is current when it is registered.
	/// </summary>
	private static void FillTertiaryLists()
	{
		nameSuffix = "";
		currentList = TertiaryStateLists;
		namePrefix = StringTable.Lookup(85875);
		RegisterAssociations(StringTable.Lookup(100249), StateCode.WA, StateCode.OR, StateCode.ID, StateCode.MT, StateCode.WY);
		RegisterAssociations(StringTable.Lookup(100252), StateCode.ND, StateCode.SD, StateCode.MN, StateCode.WI, StateCode.MI);
		RegisterAssociations(StringTable.Lookup(100255), StateCode.OR, StateCode.CA, StateCode.NV, StateCode.ID, StateCode.WY, StateCode.UT, StateCode.CO);
		RegisterAssociations(StringTable.Lookup(100322), StateCode.CA, StateCode.NV, StateCode.AZ, StateCode.NM);
		RegisterAssociations(StringTable.Lookup(100325), StateCode.WY, StateCode.CO, StateCode.NE, StateCode.KS, StateCode.MO, StateCode.IA, StateCode.IL, StateCode.IN, StateCode.OH, StateCode.WI, StateCode.MI, StateCode.KY);
		RegisterAssociations(StringTable.Lookup(85839), StateCode.NM, StateCode.TX, StateCode.OK, StateCode.MO, StateCode.AR, StateCode.LA, StateCode.MS, StateCode.AL, StateCode.TN);
		RegisterAssociations(StringTable.Lookup(85872), StateCode.TX, StateCode.LA);
		RegisterAssociations(StringTable.Lookup(85836), StateCode.FL, StateCode.PR, StateCode.VI);
		RegisterAssociations(StringTable.Lookup(85885), StateCode.KY, StateCode.TN, StateCode.AL, StateCode.GA, StateCode.VA, StateCode.NC, StateCode.SC);
		RegisterAssociations(StringTable.Lookup(102972), StateCode.OH, StateCode.KY, StateCode.PA, StateCode.WV, StateCode.VA, StateCode.DC, StateCode.DE, StateCode.MD, StateCode.NJ, StateCode.NY, StateCode.CT, StateCode.RI);
		RegisterAssociations(StringTable.Lookup(85869), StateCode.MI, StateCode.OH, StateCode.NY, StateCode.PA, StateCode.VT, StateCode.NH, StateCode.ME, StateCode.MA, StateCode.RI, StateCode.CT);
		RegisterAssociations(StringTable.Lookup(85842), StateCode.MI, StateCode.IN, StateCode.OH, StateCode.KY, StateCode.TN, StateCode.AL, StateCode.GA, StateCode.FL, StateCode.NY, StateCode.PA, StateCode.VT, StateCode.NH, StateCode.ME, StateCode.MA, StateCode.RI, StateCode.CT, StateCode.SC, StateCode.NC, StateCode.VA, StateCode.WV, StateCode.DC, StateCode.MD, StateCode.DE, StateCode.NJ);
		namePrefix = StringTable.Lookup(85824);
		// This looked-up name was also registered earlier in this method under the first prefix.
		// The two keys differ only because namePrefix changed just above; identical keys would
		// make Dictionary.Add throw.
		RegisterAssociations(StringTable.Lookup(85872), StateCode.AK, StateCode.WA);
		RegisterAlaskaAssociations(StringTable.Lookup(85821), StringTable.Lookup(85764), StringTable.Lookup(85771), StringTable.Lookup(85775), StringTable.Lookup(85779), StringTable.Lookup(85783), StringTable.Lookup(85787));
		namePrefix = StringTable.Lookup(85791);
		// Uses a third prefix for the last entry.
		RegisterAssociations(StringTable.Lookup(85845), StateCode.WA, StateCode.OR);
	}

	/// <summary>
	/// Fills the secondary table. It uses one prefix for the first block, a second prefix for the
	/// AK-only names, and a third for the final block.
	/// </summary>
	private static void FillSecondaryLists()
	{
		nameSuffix = "";
		currentList = SecondaryStateLists;
		namePrefix = StringTable.Lookup(85679);
		RegisterAssociations(StringTable.Lookup(85687), StateCode.WA, StateCode.OR);
		RegisterAssociations(StringTable.Lookup(85665), StateCode.OR, StateCode.CA);
		RegisterAssociations(StringTable.Lookup(85669), StateCode.CA);
		RegisterAssociations(StringTable.Lookup(85674), StateCode.CA);
		RegisterAssociations(StringTable.Lookup(85926), StateCode.CA);
		RegisterAssociations(StringTable.Lookup(85930), StateCode.CA, StateCode.AZ, StateCode.NM);
		RegisterAssociations(StringTable.Lookup(85934), StateCode.NM, StateCode.TX);
		RegisterAssociations(StringTable.Lookup(85849), StateCode.TX);
		RegisterAssociations(StringTable.Lookup(85854), StateCode.CA, StateCode.NV, StateCode.AZ);
		RegisterAssociations(StringTable.Lookup(85922), StateCode.AZ, StateCode.NM, StateCode.CO);
		RegisterAssociations(StringTable.Lookup(85731), StateCode.CA, StateCode.NV, StateCode.UT, StateCode.AZ, StateCode.CO, StateCode.WY);
		RegisterAssociations(StringTable.Lookup(85735), StateCode.CO, StateCode.KS, StateCode.NE, StateCode.IA, StateCode.MO);
		RegisterAssociations(StringTable.Lookup(85739), StateCode.CA, StateCode.OR, StateCode.ID, StateCode.NV, StateCode.UT, StateCode.WY, StateCode.CO);
		RegisterAssociations(StringTable.Lookup(85532), StateCode.WY, StateCode.MT, StateCode.SD, StateCode.NE, StateCode.IA, StateCode.MN, StateCode.WI);
		RegisterAssociations(StringTable.Lookup(85600), StateCode.WA, StateCode.OR, StateCode.ID, StateCode.MT, StateCode.WY, StateCode.ND, StateCode.SD);
		RegisterAssociations(StringTable.Lookup(85604), StateCode.ND, StateCode.SD, StateCode.MN, StateCode.WI, StateCode.MI);
		RegisterAssociations(StringTable.Lookup(85520), StateCode.CO, StateCode.NM, StateCode.KS, StateCode.OK, StateCode.TX);
		RegisterAssociations(StringTable.Lookup(85524), StateCode.KS, StateCode.OK, StateCode.MO, StateCode.AR, StateCode.IL, StateCode.IN, StateCode.KY, StateCode.TN);
		RegisterAssociations(StringTable.Lookup(85528), StateCode.TX, StateCode.OK, StateCode.AR, StateCode.LA);
		RegisterAssociations(StringTable.Lookup(85951), StateCode.AR, StateCode.LA, StateCode.MS, StateCode.AL, StateCode.GA);
		RegisterAssociations(StringTable.Lookup(85891), StateCode.TX);
		RegisterAssociations(StringTable.Lookup(85895), StateCode.TX);
		RegisterAssociations(StringTable.Lookup(85939), StateCode.TX, StateCode.LA, StateCode.FL);
		RegisterAssociations(StringTable.Lookup(85943), StateCode.LA, StateCode.MS, StateCode.AL, StateCode.FL, StateCode.GA);
		RegisterAssociations(StringTable.Lookup(85947), StateCode.FL);
		RegisterAssociations(StringTable.Lookup(85589), StateCode.FL, StateCode.GA, StateCode.SC);
		RegisterAssociations(StringTable.Lookup(85593), StateCode.TN, StateCode.KY, StateCode.GA, StateCode.NC, StateCode.SC);
		RegisterAssociations(StringTable.Lookup(85597), StateCode.IN, StateCode.OH, StateCode.KY, StateCode.WV, StateCode.VA, StateCode.NC);
		RegisterAssociations(StringTable.Lookup(85577), StateCode.IA, StateCode.MO, StateCode.IL, StateCode.IN, StateCode.OH, StateCode.KY);
		RegisterAssociations(StringTable.Lookup(85581), StateCode.MN, StateCode.IA, StateCode.WI, StateCode.IL, StateCode.IN, StateCode.MI, StateCode.OH);
		RegisterAssociations(StringTable.Lookup(85585), StateCode.OH, StateCode.WV, StateCode.PA, StateCode.MD, StateCode.DC, StateCode.VA);
		RegisterAssociations(StringTable.Lookup(85643), StateCode.OH, StateCode.PA, StateCode.NY);
		RegisterAssociations(StringTable.Lookup(85647), StateCode.WI, StateCode.MI, StateCode.NY);
		RegisterAssociations(StringTable.Lookup(85651), StateCode.NY, StateCode.VT, StateCode.NH, StateCode.MA, StateCode.ME);
		RegisterAssociations(StringTable.Lookup(85691), StateCode.PA, StateCode.NJ, StateCode.NY, StateCode.CT, StateCode.MA, StateCode.RI, StateCode.VT, StateCode.NH);
		RegisterAssociations(StringTable.Lookup(85695), StateCode.VA, StateCode.MD, StateCode.DC, StateCode.DE, StateCode.NJ, StateCode.PA, StateCode.NY, StateCode.CT, StateCode.VT, StateCode.NH, StateCode.MA, StateCode.RI);
		RegisterAssociations(StringTable.Lookup(85635), StateCode.SC, StateCode.NC, StateCode.VA, StateCode.MD, StateCode.DC, StateCode.DE);
		RegisterAssociations(StringTable.Lookup(85987), StateCode.SC, StateCode.NC, StateCode.VA, StateCode.MD, StateCode.DC, StateCode.DE);
		// The prefix switch applies to the AK-only names that follow.
		namePrefix = StringTable.Lookup(85995);
		RegisterAlaskaAssociations(StringTable.Lookup(86006), StringTable.Lookup(85952), StringTable.Lookup(85960), StringTable.Lookup(85968), StringTable.Lookup(85978), StringTable.Lookup(85537), StringTable.Lookup(85544), StringTable.Lookup(85548), StringTable.Lookup(85552), StringTable.Lookup(85556), StringTable.Lookup(85560), StringTable.Lookup(85564), StringTable.Lookup(85504), StringTable.Lookup(85508), StringTable.Lookup(85512), StringTable.Lookup(85516));
		// The last block of entries is keyed under this third prefix.
		namePrefix = StringTable.Lookup(85608);
		RegisterAssociations(StringTable.Lookup(85621), StateCode.GA);
		RegisterAssociations(StringTable.Lookup(85625), StateCode.DC, StateCode.DE, StateCode.MD, StateCode.PA, StateCode.NJ, StateCode.VA);
		RegisterAssociations(StringTable.Lookup(85629), StateCode.CO);
		RegisterAssociations(StringTable.Lookup(85569), StateCode.MI);
		RegisterAssociations(StringTable.Lookup(85573), StateCode.TX);
		RegisterAssociations(StringTable.Lookup(85911), StateCode.FL);
		RegisterAssociations(StringTable.Lookup(85915), StateCode.CA);
		RegisterAssociations(StringTable.Lookup(85919), StateCode.FL);
		RegisterAssociations(StringTable.Lookup(85655), StateCode.KS, StateCode.MO);
		RegisterAssociations(StringTable.Lookup(85663), StateCode.MN, StateCode.WI);
		RegisterAssociations(StringTable.Lookup(85659), StateCode.IL, StateCode.WI);
		RegisterAssociations(StringTable.Lookup(85899), StateCode.AZ);
		RegisterAssociations(StringTable.Lookup(85903), StateCode.CA);
		RegisterAssociations(StringTable.Lookup(85907), StateCode.IL, StateCode.MO);
	}

	/// <summary>
	/// Fills the quaternary table under a single prefix. Several looked-up names here are also used
	/// in FillPrimaryLists, but they go into a separate dictionary, so they cannot collide with
	/// those keys.
	/// </summary>
	private static void FillQuaternaryLists()
	{
		namePrefix = StringTable.Lookup(85743);
		nameSuffix = "";
		currentList = QuaternaryStateLists;
		RegisterAssociations(StringTable.Lookup(85721), StateCode.AK);
		RegisterAssociations(StringTable.Lookup(82684), StateCode.GA);
		RegisterAssociations(StringTable.Lookup(84231), StateCode.MD, StateCode.DC, StateCode.WV, StateCode.VA);
		RegisterAssociations(StringTable.Lookup(84252), StateCode.MA, StateCode.NH, StateCode.RI);
		RegisterAssociations(StringTable.Lookup(85444), StateCode.NC, StateCode.SC);
		RegisterAssociations(StringTable.Lookup(85272), StateCode.IL, StateCode.IN);
		RegisterAssociations(StringTable.Lookup(85361), StateCode.OH, StateCode.KY, StateCode.IN);
		RegisterAssociations(StringTable.Lookup(84315), StateCode.OH);
		RegisterAssociations(StringTable.Lookup(85748), StateCode.CO);
		RegisterAssociations(StringTable.Lookup(85040), StateCode.TX);
		RegisterAssociations(StringTable.Lookup(82654), StateCode.CO);
		RegisterAssociations(StringTable.Lookup(85353), StateCode.MI);
		RegisterAssociations(StringTable.Lookup(85223), StateCode.AK);
		RegisterAssociations(StringTable.Lookup(85114), StateCode.TX);
		RegisterAssociations(StringTable.Lookup(85094), StateCode.KS, StateCode.MO);
		RegisterAssociations(StringTable.Lookup(82666), StateCode.NV, StateCode.AZ);
		RegisterAssociations(StringTable.Lookup(85018), StateCode.CA);
		RegisterAssociations(StringTable.Lookup(85106), StateCode.TN, StateCode.AR, StateCode.MS);
		RegisterAssociations(StringTable.Lookup(85266), StateCode.FL);
		RegisterAssociations(StringTable.Lookup(85701), StateCode.MN, StateCode.WI);
		RegisterAssociations(StringTable.Lookup(82628), StateCode.LA);
		RegisterAssociations(StringTable.Lookup(85297), StateCode.NY, StateCode.CT, StateCode.NJ);
		RegisterAssociations(StringTable.Lookup(84336), StateCode.FL);
		RegisterAssociations(StringTable.Lookup(84344), StateCode.PA, StateCode.NJ, StateCode.DE);
		RegisterAssociations(StringTable.Lookup(82676), StateCode.AZ);
		RegisterAssociations(StringTable.Lookup(84284), StateCode.PA, StateCode.OH, StateCode.WV);
		// The only entry in these tables listing PR and VI without FL.
		RegisterAssociations(StringTable.Lookup(84303), StateCode.PR, StateCode.VI);
		RegisterAssociations(StringTable.Lookup(85320), StateCode.UT);
		RegisterAssociations(StringTable.Lookup(84293), StateCode.CA);
		RegisterAssociations(StringTable.Lookup(85004), StateCode.CA);
		RegisterAssociations(StringTable.Lookup(85390), StateCode.WA);
		RegisterAssociations(StringTable.Lookup(85344), StateCode.MO, StateCode.IL);
		RegisterAssociations(StringTable.Lookup(84261), StateCode.FL);
		RegisterAssociations(StringTable.Lookup(84267), StateCode.HI);
		nameSuffix = "";
		RegisterAssociations(StringTable.Lookup(84323), StateCode.AZ);
	}

	/// <summary>
	/// Fills the quinary table under one prefix, starting with the AK-only names; later entries map
	/// to groups of up to fifteen states.
	/// </summary>
	private static void FillQuinaryLists()
	{
		currentList = QuinaryStateLists;
		namePrefix = StringTable.Lookup(84443);
		nameSuffix = "";
		RegisterAlaskaAssociations(StringTable.Lookup(84413), StringTable.Lookup(84354), StringTable.Lookup(84359), StringTable.Lookup(84365), StringTable.Lookup(84371), StringTable.Lookup(84377), StringTable.Lookup(84383), StringTable.Lookup(84453));
		RegisterAssociations(StringTable.Lookup(84477), StateCode.WA, StateCode.OR, StateCode.CA, StateCode.NV, StateCode.ID, StateCode.MT, StateCode.WY, StateCode.UT);
		RegisterAssociations(StringTable.Lookup(84407), StateCode.MT, StateCode.WY, StateCode.CO, StateCode.ND, StateCode.SD, StateCode.NE, StateCode.MN, StateCode.IA, StateCode.MO);
		RegisterAssociations(StringTable.Lookup(84425), StateCode.MN, StateCode.WI, StateCode.MI, StateCode.IA, StateCode.MO, StateCode.IL, StateCode.IN, StateCode.OH, StateCode.PA, StateCode.NY);
		RegisterAssociations(StringTable.Lookup(84437), StateCode.NY, StateCode.PA, StateCode.NJ, StateCode.VT, StateCode.NH, StateCode.ME, StateCode.MA, StateCode.CT, StateCode.RI);
		RegisterAssociations(StringTable.Lookup(84419), StateCode.CA, StateCode.NV, StateCode.UT, StateCode.AZ);
		RegisterAssociations(StringTable.Lookup(84006), StateCode.UT, StateCode.CO, StateCode.KS, StateCode.AZ, StateCode.NM, StateCode.TX, StateCode.OK);
		RegisterAssociations(StringTable.Lookup(84395), StateCode.KS, StateCode.MO, StateCode.IL, StateCode.IN, StateCode.OK, StateCode.TX, StateCode.AR, StateCode.TN, StateCode.KY, StateCode.LA, StateCode.MS, StateCode.AL);
		RegisterAssociations(StringTable.Lookup(84401), StateCode.IN, StateCode.OH, StateCode.PA, StateCode.NJ, StateCode.DE, StateCode.MD, StateCode.DC, StateCode.KY, StateCode.WV, StateCode.VA, StateCode.TN, StateCode.NC, StateCode.SC, StateCode.AL, StateCode.GA);
		RegisterAssociations(StringTable.Lookup(84389), StateCode.AZ, StateCode.NM);
		RegisterAssociations(StringTable.Lookup(84000), StateCode.TX, StateCode.NM);
		RegisterAssociations(StringTable.Lookup(84459), StateCode.TX, StateCode.LA, StateCode.MS, StateCode.AL, StateCode.GA, StateCode.FL);
		RegisterAssociations(StringTable.Lookup(84465), StateCode.FL, StateCode.GA);
		RegisterAssociations(StringTable.Lookup(84431), StateCode.FL);
		RegisterAssociations(StringTable.Lookup(84471), StateCode.FL);
	}

	/// <summary>
	/// Builds the key as namePrefix + name + nameSuffix, or keeps the name unchanged when both are
	/// empty, and adds it to currentList. The shared fields must already point at the right table
	/// and prefix. A repeated key within one table makes Dictionary.Add throw, which stops the
	/// current Fill method and its caller.
	/// </summary>
	private static void RegisterAssociations(string name, params StateCode[] states)
	{
		if (namePrefix != "" || nameSuffix != "")
		{
			name = namePrefix + name + nameSuffix;
		}
		currentList.Add(name, states);
	}

	/// <summary>
	/// Registers each name separately, so each key gets its own new one-element array holding
	/// StateCode.AK, under the current prefix and suffix.
	/// </summary>
	private static void RegisterAlaskaAssociations(params string[] names)
	{
		for (int i = 0; i < names.Length; i++)
		{
			RegisterAssociations(names[i], StateCode.AK);
		}
	}
}
