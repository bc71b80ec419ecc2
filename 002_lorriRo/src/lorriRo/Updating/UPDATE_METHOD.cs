/*
 * Lists three update methods with implicit values 0 to 2. None is 0, which is also the default of
 * an unassigned field.
 */
namespace lorriRo.Updating {
    public enum UPDATE_METHOD
    {
        None,
        Zip,
        Internet,
    }
}
