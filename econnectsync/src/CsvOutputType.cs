/*
 * Declares the two CSV output variants: Default and Dorvotix.
 */
namespace econnect.sync
{
    public enum CsvOutputType
    {
        Default,
        Dorvotix
    }
}
