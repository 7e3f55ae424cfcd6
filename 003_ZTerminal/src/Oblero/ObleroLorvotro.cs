/*
 * Chooses the IEC address form and whether OBIS rows are written whole or singly.
 */
namespace ZTerminal.Oblero;

public enum IecAddressKind
{
    Numeric,
    Text
}

public enum ObleroObisWritePath
{
    FullTable,
    SingleRow
}
