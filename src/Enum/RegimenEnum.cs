/*
 * Declares one regime value, Contribuyente_Regimen_RIMPE, stored as the number 2.
 */
namespace ZalviDex.Enum
{
    public enum RegimenEnum
    {
        Contribuyente_Regimen_RIMPE = 2
    }
}
