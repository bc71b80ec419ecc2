/*
 * Names three update methods: None, Zip and Internet; None is the default value 0.
 */
namespace lorriRo.Updating
{
    public enum UPDATE_METHOD
    {
        None,
        Zip,
        Internet
    }
}
