/*
 * Carries an invoice number and a supplier name, both as strings.
 */
namespace AgricolaData.ViewModel.EmailViewModels
{
    public class EmailEnvioFacturaViewModel
    {
        public string NroFactura { get; set; }
        public string Proveedor { get; set; }
    }
}
