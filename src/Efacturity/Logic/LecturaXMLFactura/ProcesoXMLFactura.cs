using AgricolaData.Entities;
using MelroraData;
using NLog;
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Efacturity.Logic.LecturaXMLFactura
{
    /// <summary>
    /// Los comprobantes que la empresa recibió, según el reporte del portal del SRI (servicio en el ajuste
    /// SriComprobantesRecibidosUrl): una línea por comprobante, separada por tabuladores, con el encabezado
    /// COMPROBANTE, SERIE_COMPROBANTE, RUC_EMISOR, RAZON_SOCIAL_EMISOR, FECHA_EMISION, FECHA_AUTORIZACION,
    /// TIPO_EMISION, IDENTIFICACION_RECEPTOR, CLAVE_ACCESO, NUMERO_AUTORIZACION.
    /// </summary>
    public class ProcesoXMLFactura
    {
        private Logger _logger = LogManager.GetLogger("AppDomainLog");

        /// <summary>Guarda los comprobantes recibidos de ese día (0: todo el mes) y tipo (0: todos) que aún no tiene; devuelve el resultado.</summary>
        public async Task<string> ObtenerFacturaSRI(string ruc, string claveSri, int dia, int mes, int tipoComprobante, int anio, Empresa empresa)
        {
            var url = ConfigurationManager.AppSettings["SriComprobantesRecibidosUrl"];
            if (string.IsNullOrEmpty(url)) return "La descarga de comprobantes del SRI no está configurada.";
            try
            {
                string reporte;
                using (var cliente = new WebClient { Encoding = Encoding.UTF8 })
                {
                    var datos = new NameValueCollection { { "ruc", ruc }, { "clave", claveSri }, { "anio", anio.ToString() }, { "mes", mes.ToString() }, { "dia", dia.ToString() }, { "tipo", tipoComprobante.ToString() } };
                    reporte = Encoding.UTF8.GetString(await cliente.UploadValuesTaskAsync(url, datos));
                }
                var nuevos = 0;
                using (var context = new Context())
                {
                    foreach (var campos in reporte.Split('\n').Skip(1).Select(l => l.TrimEnd('\r').Split('\t')).Where(c => c.Length >= 10))
                    {
                        var clave = campos[8].Trim();
                        if (context.FacturaCompraCabeceraTextos.Any(c => c.IdEmpresa == empresa.IdEmpresa && c.infoTributaria_claveAcceso == clave)) continue;
                        context.FacturaCompraCabeceraTextos.Add(new FacturaCompraCabeceraTexto
                        {
                            Activo = true, IdEmpresa = empresa.IdEmpresa, infoTributaria_claveAcceso = clave, infoTributaria_razonSocial = campos[3].Trim(),
                            infoTributaria_secuencial = campos[1].Trim(), numeroAutorizacion = campos[9].Trim(), FechaCreacion = DateTime.Now, UsuarioCreacion = "SYSTEM",
                        });
                        nuevos++;
                    }
                    context.SaveChanges();
                }
                return nuevos + " comprobantes nuevos";
            }
            catch (Exception ex)
            {
                _logger.Error("COMPROBANTES RECIBIDOS SRI: " + ex.Message + " STACKTRACE:" + ex.StackTrace);
                return "No se pudieron obtener los comprobantes del SRI.";
            }
        }
    }
}
