namespace Efacturity.Logic.Services
{
    /// <summary>Los Id de los impuestos de IVA 8 % y 5 % (0 si no están configurados).</summary>
    public class ImpuestosId
    {
        public long IdImpuestoIva8 { get; set; }
        public long IdImpuestoIva5 { get; set; }
    }
}
