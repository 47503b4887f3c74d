namespace AgricolaData.ViewModel
{
    /// <summary>Datos del comprobante que se firma (OrdenFacturacionController.EnviarDocumentoManualSri).</summary>
    public class FirmaXmlDto
    {
        public int Id { get; set; }
        public string ComprobantevTipo { get; set; }
        public string RucEmpresa { get; set; }
        public string SecuenciaDocumento { get; set; }
    }

    /// <summary>El comprobante cuya autorización se consulta al SRI.</summary>
    public class AutorizacionDto
    {
        public int Id { get; set; }
    }

    /// <summary>Lo que contestó la recepción del SRI: RECIBIDA o DEVUELTA, con sus mensajes.</summary>
    public class RespuestaRecepcionSri
    {
        public string Estado { get; set; }
        public string Mensaje { get; set; }
    }

    /// <summary>Lo que contestó la autorización del SRI para un comprobante.</summary>
    public class RespuestaAutorizacionSri
    {
        public string Estado { get; set; }
        public string NumeroAutorizacion { get; set; }
        public string FechaAutorizacion { get; set; }
        public string Mensaje { get; set; }
    }

    /// <summary>El documento cuyo RIDE se genera (ServicioDocElectronicosClass.GenerarPdfAsync).</summary>
    public class PdfDTO
    {
        public int Id { get; set; }
        public string RucEmpresa { get; set; }
    }

    /// <summary>Dónde quedó el RIDE generado.</summary>
    public class ViewPathPDFDTo
    {
        public string RutaPDF { get; set; }
    }
}
