using AgricolaData.Entities;
using MelroraData;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Efacturity.Logic.LecturaXMLFactura
{
    /// <summary>
    /// Los comprobantes que la empresa recibió, según el SRI (servicio en el ajuste SriComprobantesRecibidos, consultado con
    /// ?ruc=&amp;anio=&amp;mes=): una lista JSON con claveAcceso, numeroAutorizacion, fechaAutorizacion, codDoc, serie, rucEmisor,
    /// razonSocialEmisor, fechaEmision (dd/MM/yyyy) e importeTotal de cada comprobante autorizado cuyo comprador es el RUC.
    /// </summary>
    public class ProcesoXMLFactura
    {
        private Logger _logger = LogManager.GetLogger("AppDomainLog");

        /// <summary>Guarda los comprobantes recibidos de ese día (0: todo el mes) y tipo (codDoc; 0: todos) que aún no tiene; devuelve el resultado.</summary>
        public async Task<string> ObtenerFacturaSRI(string ruc, string claveSri, int dia, int mes, int tipoComprobante, int anio, Empresa empresa)
        {
            var url = ConfigurationManager.AppSettings["SriComprobantesRecibidos"];
            if (string.IsNullOrEmpty(url)) return "La descarga de comprobantes del SRI no está configurada.";
            try
            {
                List<Dictionary<string, string>> recibidos;
                using (var cliente = new WebClient { Encoding = Encoding.UTF8 })
                {
                    var consulta = url + "?ruc=" + Uri.EscapeDataString(ruc) + "&anio=" + anio + "&mes=" + mes;
                    recibidos = new JavaScriptSerializer().Deserialize<List<Dictionary<string, string>>>(await cliente.DownloadStringTaskAsync(consulta));
                }
                var nuevos = 0;
                using (var context = new Context())
                {
                    foreach (var comprobante in recibidos.Where(c => (dia == 0 || c["fechaEmision"].StartsWith(dia.ToString("D2") + "/"))
                        && (tipoComprobante == 0 || c["codDoc"] == tipoComprobante.ToString("D2"))))
                    {
                        var clave = comprobante["claveAcceso"];
                        if (context.FacturaCompraCabeceraTextos.Any(c => c.IdEmpresa == empresa.IdEmpresa && c.infoTributaria_claveAcceso == clave)) continue;
                        context.FacturaCompraCabeceraTextos.Add(new FacturaCompraCabeceraTexto
                        {
                            Activo = true, IdEmpresa = empresa.IdEmpresa, infoTributaria_claveAcceso = clave, infoTributaria_razonSocial = comprobante["razonSocialEmisor"],
                            infoTributaria_secuencial = comprobante["serie"], numeroAutorizacion = comprobante["numeroAutorizacion"], FechaCreacion = DateTime.Now, UsuarioCreacion = "SYSTEM",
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
