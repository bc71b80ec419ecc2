namespace lorriRo.Alerting
{
    /// <summary>
    /// The alert texts the VST alert looks up by name. Their text is not part of the sources, so,
    /// like the hidden-string tables, each entry is a marker made from its key alone.
    /// </summary>
    internal static class Localization
    {
        public static string VST_ALERT_NEGATIVE_VST => nameof(VST_ALERT_NEGATIVE_VST);
        public static string VST_ALERT_POSITIVE_VST => nameof(VST_ALERT_POSITIVE_VST);
        public static string VST_ALERT_VST_POS => nameof(VST_ALERT_VST_POS);
        public static string VST_ALERT_VST_ZERO => nameof(VST_ALERT_VST_ZERO);
        public static string VST_ALERT_DESIRED_DESCENT_DISTANCE => nameof(VST_ALERT_DESIRED_DESCENT_DISTANCE);
        public static string VST_ALERT_PATTERN_WAYPOINT => nameof(VST_ALERT_PATTERN_WAYPOINT);
        public static string VST_ALERT_TARGET_WAYPOINT => nameof(VST_ALERT_TARGET_WAYPOINT);
        public static string VST_ALERT_TARGET_ETA => nameof(VST_ALERT_TARGET_ETA);
        public static string VST_ALERT_PATTERN_ALT => nameof(VST_ALERT_PATTERN_ALT);
        public static string VST_ALERT_TARGET_ALT => nameof(VST_ALERT_TARGET_ALT);
        public static string VST_ALERT_ALTITUDE => nameof(VST_ALERT_ALTITUDE);
        public static string VMIN => nameof(VMIN);
        public static string ProgramError_AlertUpdaterShouldntBeCalledToCreateANewAlert => nameof(ProgramError_AlertUpdaterShouldntBeCalledToCreateANewAlert);
        public static string ProgramError_AlertUpdaterShouldntBeCalledToUpdateAnAlert => nameof(ProgramError_AlertUpdaterShouldntBeCalledToUpdateAnAlert);
    }
}
