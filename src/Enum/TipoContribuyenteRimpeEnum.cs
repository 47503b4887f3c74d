/*
 * Declares one RIMPE taxpayer type, Emprendedores, stored as the number 1.
 */
namespace ZalviDex.Enum
{
    public enum TipoContribuyenteRimpeEnum
    {
        Emprendedores = 1
    }
}
