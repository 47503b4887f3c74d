/*
 * Audited company bank account number with an optional Banco link.
 */
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class CuentasBancariaEmpresa : CrudAuditoria
    {
        [Key]
        public long IdCuentaBancariaEmpresa { get; set; }
        public string NumCuenta { get; set; }
        /// <summary>
        /// A nullable IdBanco makes the bank optional.
        /// </summary>
        public long? IdBanco { get; set; }
        public virtual Banco Banco { get; set; }
    }
}
