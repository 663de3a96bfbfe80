/*
 * The BIT kinds, stored by number in the BITs table's Bit_type column.
 */
namespace Server
{
    public enum BITType
    {
        Normal,
        Production,
        Diagnostic
    }
}
