using System;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using WebApiRest.Services;

namespace AgricolaMVC.Controllers
{
    /// <summary>
    /// El envío de una factura al SRI (EnviarDocumentoManualSri): clave de acceso, XML de la factura, firma XAdES-BES,
    /// recepción y autorización, y lo que queda de la autorización (XML autorizado, fecha, RIDE).
    /// </summary>
    public partial class OrdenFacturacionController
    {
        private string ClaveAcceso(string fecha, string tipoComprobante, string ruc, string ambiente, string estab, string ptoEmi, string secuencial, string codigoNumerico)
            => facturacionClass.ClaveAcceso(fecha, tipoComprobante, ruc, ambiente, estab, ptoEmi, secuencial, codigoNumerico);

        /// <summary>Escribe el XML de la factura (versión 1.1.0, sin firmar) y registra su ruta en TbrutasXml.</summary>
        private async Task ConversionXmlFirmarXADES(DocumentoCabecera documento, string claveAcceso)
        {
            XmlDocument xml = cFuncionesComprobantes.GetXmlFacturaManualAsync((int)documento.IdDocumentoCabecera,
                ConfigurationManager.AppSettings["AmbienteSri"] == "2", documento.IdEmpresa.GetValueOrDefault());
            if (xml == null)
            {
                documento.DocXmlGenerado = false;
                documento.MensajeErrorDocXmlGenerado = "No se pudo generar el XML de la factura.";
                await _context.SaveChangesAsync();
                return;
            }
            string rutaGenerado = @"C:\PruebasFacturacion\documentosgenerados\" + claveAcceso + ".xml";
            xml.Save(rutaGenerado);

            TbrutasXml rutas = _context.TbrutasXmls.FirstOrDefault(r => r.FkComprobanteVenta == documento.IdDocumentoCabecera)
                ?? _context.TbrutasXmls.Add(new TbrutasXml { FkComprobanteVenta = documento.IdDocumentoCabecera });
            rutas.RutaGenerado = rutaGenerado;
            documento.DocXmlGenerado = true;
            documento.MensajeErrorDocXmlGenerado = null;
            await _context.SaveChangesAsync();
        }

        /// <summary>Firma (XAdES-BES) el XML generado con el .p12 de la empresa, en la ruta que EnviarDocumentoManualSri guarda.</summary>
        private Task FirmaDocumentoXades(TbrutasXml comprobanteFirmar, Tbdatosfacturacionelectronica rutasdatosFE)
        {
            string claveAcceso = _context.DocumentoCabecera.Where(c => c.IdDocumentoCabecera == comprobanteFirmar.FkComprobanteVenta).Select(c => c.ClaveAccesoXML).FirstOrDefault();
            return firma.Sign(comprobanteFirmar.RutaGenerado, @"C:\PruebasFacturacion\\documentosfirmados\\" + claveAcceso + ".xml",
                rutasdatosFE.Dfeubicacionarchivop12, rutasdatosFE.Dfecontrasena);
        }

        /// <summary>Envía la factura firmada a la recepción del SRI del ambiente configurado; si la devuelve, guarda sus mensajes.</summary>
        private async Task<RespuestaRecepcionSri> EnviarDocumentosElectronicosSri(long IdDocumentoCabecera)
        {
            TbrutasXml rutas = _context.TbrutasXmls.First(r => r.FkComprobanteVenta == IdDocumentoCabecera);
            CRespuestaRecepcion recepcion = ConfigurationManager.AppSettings["AmbienteSri"] == "2"
                ? cFuncionesComprobantes.RecepcionComprobanteProducccion(rutas.RutaFirmado)
                : cFuncionesComprobantes.RecepcionComprobantePrueba(rutas.RutaFirmado);
            return await GuardarRecepcion(recepcion);
        }

        /// <summary>Envía los bytes de la factura firmada a la recepción del SRI del ambiente configurado.</summary>
        private async Task CallSriPruebasAsync(byte[] comprobante)
        {
            CSriws sri = new CSriws();
            string base64 = Convert.ToBase64String(comprobante);
            await GuardarRecepcion(ConfigurationManager.AppSettings["AmbienteSri"] == "2" ? sri.RecepcionComprobanteooffline(base64) : sri.RecepcionComprobantePrueba(base64));
        }

        /// <summary>
        /// Consulta la autorización del documento; si está AUTORIZADO guarda el XML autorizado y la fecha, genera el RIDE y
        /// envía el correo al cliente (EnviarDocumentoManualSri no lo hace en este camino).
        /// </summary>
        private async Task<RespuestaAutorizacionSri> ObtenerDocumentosElectronicosSri(AutorizacionDto autorizacionDto)
        {
            DocumentoCabecera documento = _context.DocumentoCabecera.First(c => c.IdDocumentoCabecera == autorizacionDto.Id);
            RespuestaAutorizacionSri respuesta = await GuardarAutorizacion(documento);
            if (respuesta.Estado == "AUTORIZADO" && await dlCorreo.EnviarCorreoConContextoAsync(documento.IdDocumentoCabecera, System.Web.HttpContext.Current))
            {
                documento.DocEnviar = true;
                await _context.SaveChangesAsync();
            }
            return respuesta;
        }

        /// <summary>Consulta la autorización por la clave de acceso; true si el SRI la autorizó (deja el XML autorizado y el RIDE).</summary>
        private async Task<bool> ObtenerDocumentosElectronicosSriPruebas(string claveAcceso)
        {
            DocumentoCabecera documento = _context.DocumentoCabecera.First(c => c.ClaveAccesoXML == claveAcceso);
            return (await GuardarAutorizacion(documento)).Estado == "AUTORIZADO";
        }

        /// <summary>
        /// El RIDE de la factura autorizada (C:\PruebasFacturacion\pdf\{clave}.pdf), con su resultado en el documento; uno ya
        /// generado no se vuelve a escribir (el correo que lo adjuntó puede tenerlo abierto todavía).
        /// </summary>
        internal async Task<bool> GenerarPdfAsync(long IdDocumentoCabecera)
        {
            DocumentoCabecera documento = _context.DocumentoCabecera.First(c => c.IdDocumentoCabecera == IdDocumentoCabecera);
            if (documento.DocRide == true && System.IO.File.Exists(documento.pathDocRide))
                return true;
            try
            {
                documento.DocRide = await GenerarRenderizadoReporteFacturacion(IdDocumentoCabecera);
                documento.pathDocRide = documento.DocRide == true ? @"C:\PruebasFacturacion\pdf\" + documento.ClaveAccesoXML + ".pdf" : "";
                documento.MensajeErrorDocRide = documento.DocRide == true ? null : "No se encontró la plantilla del RIDE.";
            }
            catch (Exception ex)
            {
                _log.Error("OrdenFacturacion - GenerarPdfAsync: " + ex);
                documento.DocRide = false;
                documento.pathDocRide = "";
                documento.MensajeErrorDocRide = ex.Message;
            }
            await _context.SaveChangesAsync();
            return documento.DocRide == true;
        }

        private async Task<RespuestaRecepcionSri> GuardarRecepcion(CRespuestaRecepcion recepcion)
        {
            if (recepcion == null)
                return new RespuestaRecepcionSri { Estado = "", Mensaje = "El SRI no respondió." };
            var mensajes = recepcion.Comprobantes.SelectMany(c => c.Mensajes).Select(m => m.Identificador + " " + m.mensajes + " " + m.InformacionAdicional).ToList();
            var respuesta = new RespuestaRecepcionSri { Estado = recepcion.Estado, Mensaje = string.Join("; ", mensajes) };
            if (recepcion.Estado != "RECIBIDA")
            {
                foreach (var comprobante in recepcion.Comprobantes)
                {
                    DocumentoCabecera documento = _context.DocumentoCabecera.FirstOrDefault(c => c.ClaveAccesoXML == comprobante.ClaveAcceso);
                    if (documento != null) documento.MensajeErrorDocAutorizado = recepcion.Estado + ": " + respuesta.Mensaje;
                }
                await _context.SaveChangesAsync();
            }
            return respuesta;
        }

        private async Task<RespuestaAutorizacionSri> GuardarAutorizacion(DocumentoCabecera documento)
        {
            CRespuestaAutorizacion autorizacion = ConfigurationManager.AppSettings["AmbienteSri"] == "2"
                ? cFuncionesComprobantes.AutorizacionComprobante(documento.ClaveAccesoXML)
                : cFuncionesComprobantes.AutorizacionComprobantePrueba(documento.ClaveAccesoXML);
            Autorizacion aut = autorizacion?.Comprobantes?.FirstOrDefault();
            if (aut == null)
                return new RespuestaAutorizacionSri { Estado = "", Mensaje = "El SRI no tiene el comprobante." };
            var respuesta = new RespuestaAutorizacionSri
            {
                Estado = aut.Estado, NumeroAutorizacion = aut.NumeroAutorizacion, FechaAutorizacion = aut.FechaAutorizacion,
                Mensaje = string.Join("; ", aut.Mensajes.Select(m => m.Identificador + " " + m.mensajes + " " + m.InformacionAdicional))
            };
            if (aut.Estado == "AUTORIZADO")
            {
                TbrutasXml rutas = _context.TbrutasXmls.First(r => r.FkComprobanteVenta == documento.IdDocumentoCabecera);
                string rutaAutorizado = @"C:\PruebasFacturacion\documentosautorizados\" + documento.ClaveAccesoXML + ".xml";
                cFuncionesComprobantes.xmlAutorizado(rutas.RutaFirmado, rutaAutorizado, aut.Estado, aut.NumeroAutorizacion, aut.FechaAutorizacion);
                documento.DocAutorizado = System.IO.File.Exists(rutaAutorizado);
                documento.pathDocAutorizado = rutaAutorizado;
                documento.FechaAutorizacion = DateTimeOffset.TryParse(aut.FechaAutorizacion, CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha) ? fecha.LocalDateTime : DateTime.Now;
                documento.MensajeErrorDocAutorizado = null;
            }
            else
                documento.MensajeErrorDocAutorizado = aut.Estado + ": " + respuesta.Mensaje;
            await _context.SaveChangesAsync();
            if (documento.DocAutorizado == true)
                await GenerarPdfAsync(documento.IdDocumentoCabecera);
            return respuesta;
        }
    }
}
