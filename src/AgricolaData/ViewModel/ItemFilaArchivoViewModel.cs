/*
 * One row of an uploaded billing order file and the result of creating its document.
 */
namespace AgricolaData.ViewModel
{
    public class ItemFilaArchivoViewModel
    {
        public long IdFilaOrdenFacturacion { get; set; }
        public int NumFila { get; set; }
        public string Ruc { get; set; }
        public string NombrePersona { get; set; }
        public string Detalle { get; set; }
        public string Valor { get; set; }
        public bool CreadaCorrecta { get; set; }
        public string NumDocumentoCreado { get; set; }
        /// <summary>
        /// SendOrdenFacturacionEmail mails each distinct id above zero once; rows left null or zero
        /// get no email.
        /// </summary>
        public long? IdDocumentoGenerado { get; set; }
    }
}
