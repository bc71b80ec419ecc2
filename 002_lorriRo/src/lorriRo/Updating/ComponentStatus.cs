namespace lorriRo.Updating {
    /// <summary>
    /// Per-component install state; only Current means no action is needed.
    /// </summary>
    public enum ComponentStatus
    {
        NotInstalled,
        MissingFiles,
        CorruptedFiles,
        Expired,
        UpdateAvailable,
        Current,
        NotOnServer,
        // ComponentCatalog counts a component below this as not yet installed.
        Installed = Current,
    }
}
