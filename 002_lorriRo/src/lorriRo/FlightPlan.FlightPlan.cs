/*
 * Holds a list of flight plans that serializes to XML under a Plans element, with one
 * XmlSerializer created on first use and reused through the Serializer property.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
namespace lorriRo {
	public partial class FlightPlan {
		[XmlRoot]
		public partial class FlightPlanList {
			private static Boolean directoryEnsured;
			private static XmlSerializer cachedSerializer;
			public static XmlSerializer Serializer {
				get {
					if(cachedSerializer == null) cachedSerializer = new XmlSerializer(typeof(FlightPlanList));
					return cachedSerializer;
				}
			}
			private static FlightPlanList cachedList;
			[XmlArray("Plans")]
			public List<FlightPlan> FlightPlans = new List<FlightPlan>();
			private FlightPlanList() { }
		}
	}
}
