namespace AgricolaData.ViewModel
{
    /// <summary>Una fila importada de un archivo de orden de facturación y lo que resultó de ella.</summary>
    public class ItemFilaArchivoViewModel
    {
        public int NumFila { get; set; }
        public string Ruc { get; set; }
        public string NombrePersona { get; set; }
        public string Valor { get; set; }
        public string Detalle { get; set; }
        public bool CreadaCorrecta { get; set; }
        public string NumDocumentoCreado { get; set; }
        public long IdFilaOrdenFacturacion { get; set; }
        public long? IdDocumentoGenerado { get; set; }
    }
}
