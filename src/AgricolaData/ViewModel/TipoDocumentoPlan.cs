/*
 * Enum of four document kinds; DOCUMENTO comes first and so has the value zero.
 */
namespace AgricolaData.ViewModel
{
    public enum TipoDocumentoPlan
    {
        DOCUMENTO,
        Factura,
        NotaDebito,
        Liquidacion
    }
}
