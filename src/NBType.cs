namespace WelleZo
{
    /// <summary>
    /// The kinds of named boundary a sheet range can come from.
    /// </summary>
    public enum NBType
    {
        Plan,
        Profile,
        CrossSection
    }
}
