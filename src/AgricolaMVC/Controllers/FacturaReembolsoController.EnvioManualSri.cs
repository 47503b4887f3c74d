/*
 * Sends one reimbursement invoice to the SRI tax service by hand and reports the outcome as a
 * redirect with a notification. It checks the document, reuses or builds and saves its access key,
 * then generates the XML and signs it with the company's certificate. It then posts the signed
 * file for reception and asks for authorization, which goes through one of two paths chosen by the
 * "AmbienteSri" app setting. The database context and several class members are shared across
 * these steps: respuestaRecepcion, respuestaAutorizacionSri, tipoNotificacion and
 * mensajeResultadoAutorizacion.
 */
using AgricolaData.Entities;
using AgricolaData.Services.General;
using AgricolaData.ViewModel;
using ZalviDex.Services.Enum;
using AutoMapper;
using Efacturity.Logic.Administrativo;
using Efacturity.Logic.Compras;
using Efacturity.Logic.Contabilidad;
using Efacturity.Logic.Facturacion;
using Efacturity.Logic.Facturacion.Logic;
using Efacturity.Logic.General;
using Generales.Services.Core;
using AgricolaMVC.Extensions;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using ac = AgricolaData;
namespace AgricolaMVC.Controllers
{
    public partial class FacturaReembolsoController : Controller
    {
        public async Task<ActionResult> EnviarDocumentoManualSri_FacturaReembolso(long IdDocumentoFacturaReembolsoCabecera)
        {
            try
            {
                var DocumentoCabecera = _context.DocumentoFacturaReembolsoCabeceras.FirstOrDefault(c => c.Activo == true && c.IdDocumentoFacturaReembolsoCabecera == IdDocumentoFacturaReembolsoCabecera);
                // Runs the pre-send checks by id; on failure its message is shown on the review
                // page and nothing is signed or sent.
                ModeloBaseRespuesta validacion = ValidarFactura.ValidacionFacturaReembolsoAntesEnvio(IdDocumentoFacturaReembolsoCabecera);
                if (!validacion.Exitoso)
                {
                    TempData["notification"] = alertController.Alerts("Información", validacion.Mensaje, NotificationType.error);
                    return RedirectToAction("RevisionDocumento", new { id = IdDocumentoFacturaReembolsoCabecera });
                }

                // A missing user id becomes 0, so the persona lookup is skipped and persona stays
                // an empty Persona whose Ruc is later copied into firmaXmlDto.
                var IdUsuario = DocumentoCabecera.IdUsuario.GetValueOrDefault();
                var usuario = _context.UsuariosxEmpresas.FirstOrDefault(c => c.IdUsuario == IdUsuario);
                var ambienteSri = ConfigurationManager.AppSettings["AmbienteSri"];
                Persona persona = new Persona();
                if (IdUsuario > 0)
                {
                    // The filter reads the user id through the header's Persona navigation rather
                    // than the local IdUsuario.
                    persona = _context.Personas.FirstOrDefault(C => C.Activo == true && C.IdUsuario == DocumentoCabecera.Persona.IdUsuario);
                }
                Random random = new Random();
                // Next's upper bound is exclusive, so the code is 0 to 99999999, and "D8"
                // left-pads it, e.g. 4821 becomes "00004821".
                int codigoNumerico = random.Next(0, 100000000);
                String cn = codigoNumerico.ToString("D8");
                // Secuencial must hold at least three dash-separated parts, e.g.
                // "001-002-000000123" gives "001", "002" and "000000123". With fewer parts, the
                // indexing below throws and the outer catch handles it.
                var numerodoc = DocumentoCabecera.Secuencial.Split('-');

                string xmlClaveAcceso = "";

                // A stored access key is reused, so sending the same document again keeps the same
                // key and the random code is ignored.
                if (DocumentoCabecera.ClaveAccesoXML != null && DocumentoCabecera.ClaveAccesoXML != "")
                {
                    xmlClaveAcceso = DocumentoCabecera.ClaveAccesoXML;
                }
                else
                {
                    if (ambienteSri == "1")
                    {
                        // The new key is saved right away, so it persists even if signing or
                        // sending fails later.
                        xmlClaveAcceso = ClaveAcceso(DocumentoCabecera.FechaEmision.ToString("ddMMyyyy"), "01", DocumentoCabecera.Empresa.Ruc, ambienteSri, numerodoc[0].ToString(), numerodoc[1].ToString(), numerodoc[2].ToString().Trim(), cn);
                        DocumentoCabecera.ClaveAccesoXML = xmlClaveAcceso;
                        await _context.SaveChangesAsync();
                    }
                    else
                    {
                        xmlClaveAcceso = ClaveAcceso(DocumentoCabecera.FechaEmision.ToString("ddMMyyyy"), "01", DocumentoCabecera.Empresa.Ruc, ambienteSri, numerodoc[0].ToString(), numerodoc[1].ToString(), numerodoc[2].ToString().Trim(), cn);

                        DocumentoCabecera.ClaveAccesoXML = xmlClaveAcceso;

                        await _context.SaveChangesAsync();
                    }
                }

                await Task.Run(async () =>
                {
                    try
                    {
                        {
                            // Sets the key only when the property is still empty; any exception
                            // here is caught and discarded.
                            if (DocumentoCabecera.ClaveAccesoXML == null || DocumentoCabecera.ClaveAccesoXML == "")
                            {
                                DocumentoCabecera.ClaveAccesoXML = xmlClaveAcceso; 
                            }
                        }
                    }
                    catch (Exception exx)
                    {
                        string message = exx.Message;
                    }
                });

                // Writes the unsigned XML; the TbrutasXmls row read below supplies that file's
                // path in RutaGenerado.
                await GenerarXmlReembolso(DocumentoCabecera, xmlClaveAcceso);
                var firmaXmlDto = new FirmaXmlDto();

                int idfactura = 0;
                // The long id is converted through its text; an id beyond int range leaves
                // idfactura at 0.
                int.TryParse(DocumentoCabecera.IdDocumentoFacturaReembolsoCabecera.ToString(), out idfactura);

                firmaXmlDto.Id = idfactura;
                firmaXmlDto.ComprobantevTipo = "06";
                firmaXmlDto.RucEmpresa = persona.Ruc;
                var comprobanteFirmar = _context.TbrutasXmls.FirstOrDefault(r => r.IdDocumentoFacturaReembolsoCabecera == (long?)firmaXmlDto.Id);
                var Empresa = _context.Empresas.FirstOrDefault(c => c.IdEmpresa == DocumentoCabecera.Empresa.IdEmpresa);
                if (Empresa == null)
                {
                    // Returning null from an MVC action gives an empty result, so the user sees no
                    // notification on this path.
                    return null;
                }

                if (comprobanteFirmar == null)
                {
                    return null;
                }

                var rutasdatosFE = _context.Tbdatosfacturacionelectronicas.FirstOrDefault(e => e.Activo == true && e.FkEmpresa == DocumentoCabecera.Empresa.IdEmpresa);

                if (comprobanteFirmar == null)
                {
                    return null;
                }

                try
                {
					await Task.Run(async () =>
					{
						try
						{
                            comprobanteFirmar.RutaFirmado = @"C:\\PruebasFacturacion\\\\documentosfirmados\\\\" + xmlClaveAcceso + ".xml";
                        }
						catch (Exception ex)
						{
							string message = ex.Message;
						}
					});
                    // Reloads the header by the int id so the signed path and DocFirmado flag can
                    // be recorded on it.
                    var comprobante = _context.DocumentoFacturaReembolsoCabeceras.FirstOrDefault(c => c.IdDocumentoFacturaReembolsoCabecera == firmaXmlDto.Id);
                    comprobante.pathDocFirmado = @"C:\\PruebasFacturacion\\\\documentosfirmados\\\\" + xmlClaveAcceso + ".xml";
                    comprobanteFirmar.RutaFirmado = @"C:\\PruebasFacturacion\\\\documentosfirmados\\\\" + xmlClaveAcceso + ".xml";
                    // Signs the file at RutaGenerado into RutaFirmado using the company's .p12
                    // file and password from rutasdatosFE.
                    await firma.Sign(comprobanteFirmar.RutaGenerado, comprobanteFirmar.RutaFirmado, rutasdatosFE.Dfeubicacionarchivop12, rutasdatosFE.Dfecontrasena);
                    comprobante.DocFirmado = true;
					// One save persists the header's signed path and flag, and RutaFirmado on the
					// tracked TbrutasXmls row.
					await _context.SaveChangesAsync();


                }
                catch (Exception ex)
                {
                    // On signing failure the exception text is stored in pathDocFirmado with
                    // DocFirmado false. The exception is then rethrown, so the outer catch logs it
                    // and redirects.
                    var comprobante = _context.DocumentoFacturaReembolsoCabeceras.FirstOrDefault(c => c.IdDocumentoFacturaReembolsoCabecera == firmaXmlDto.Id);
                    comprobante.pathDocFirmado = ex.Message;
                    comprobante.DocFirmado = false;
                    await _context.SaveChangesAsync();
                    throw;
                }

                RespuestaRecepcionSri resultadoRecepcionSri = new RespuestaRecepcionSri();
                /// - Recepcion Comprobante
                if (ambienteSri == "1")
                {
                    resultadoRecepcionSri = await Task.Run<RespuestaRecepcionSri>(async () =>
                    {
                        // The reception reply is also kept in the respuestaRecepcion member.
                        respuestaRecepcion = await EnviarComprobanteSri(comprobanteFirmar.RutaFirmado, "");
                        return respuestaRecepcion;
                    });
                }
                else
                {
                    // The signed file is read into memory before the SOAP call.
                    var xmlByte = System.IO.File.ReadAllBytes(comprobanteFirmar.RutaFirmado);
					await Task.Run(async () =>
                    {
                        System.Diagnostics.Trace.TraceInformation("xmlByte");
                        firmaXmlDto.SecuenciaDocumento = xmlClaveAcceso;
                        var serviceUrl = "";
                        // Defaults to the test reception address and switches to the production
                        // address only when the setting is "2".
                        serviceUrl = ConfiguracionGeneral.GetSoapAddressPruebasRecepcion();
                        if (ambienteSri == "2")
                        {
                            serviceUrl = ConfiguracionGeneral.GetSoapAddressRecepcion();
                        }

                        var result = cSriws.SendDocument(xmlByte, serviceUrl);
                    });
                }

                /// - Recepcion Autorizacion
                if (ambienteSri == "1")
                {
                    // Vamos A llamar Autorizacion SCA
                    AutorizacionDto autorizacionDto = new AutorizacionDto();

                    int codigo = 0;
                    int.TryParse(IdDocumentoFacturaReembolsoCabecera.ToString(), out codigo);
                    autorizacionDto.Id = codigo;
                    // The authorization reply is assigned to the respuestaAutorizacionSri member
                    // as well as to the local.
                    var respuestaAutorizacion = await Task.Run<RespuestaAutorizacionSri>(async () => respuestaAutorizacionSri = await ConsultarAutorizacion(codigo));
                    // Llamar GenerarRidePdf
                    var resultadoGenerarPdfAsync = GenerarPdfAsync(IdDocumentoFacturaReembolsoCabecera);

                    return RedirectToAction("Index", "FacturaReembolso", new { area = "", tab = "tab-pendientes" });
                }
                else
                {
                    int codigo = 0;
                    int.TryParse(IdDocumentoFacturaReembolsoCabecera.ToString(), out codigo);
                    AutorizacionDto autorizacionDto = new AutorizacionDto();
                    autorizacionDto.Id = codigo;
                    // EnviarComprobanteAutorizar takes no arguments, so the codigo and
                    // autorizacionDto built above are not passed to it.
                    var respuestaAutorizacion = await Task.Run(async () => await EnviarComprobanteAutorizar());
                    if (respuestaAutorizacion)
                    {
                        // Emails the document. DocEnviar is set and saved only when both
                        // authorization and the email succeed.
                        bool respuesta = await dlCorreo.EnviarCorreoReembolsoAsync(IdDocumentoFacturaReembolsoCabecera, "");
                        if (respuesta)
                        {
                            DocumentoCabecera.DocEnviar = true;
                            await _context.SaveChangesAsync();

                        }
                    }
                    else
                    {
                        // These members feed the notification below; on the success path they keep
                        // whatever value they held before this call.
                        tipoNotificacion = NotificationType.error;
                        mensajeResultadoAutorizacion = "El documento no se envio al SRI, por un error.";
                    }

                }

                TempData["notification"] = alertController.Alerts("Registro", mensajeResultadoAutorizacion, tipoNotificacion);
                return RedirectToAction("Index", "FacturaReembolso");
            }
            catch (Exception ex)
            {
                // Any exception, including the rethrow from signing, gives a generic error, is
                // logged, and returns to the pending tab.
                TempData["notification"] = alertController.Alerts("Registro", "El documento no se envio al SRI, por un error.", NotificationType.error);
                _log.Error("OrdenFacturacion - EnviarDocumentoManualSri: " + ex.ToString());
                return RedirectToAction("Index", "FacturaReembolso", new { area = "", tab = "tab-pendientes" });
            }
        }
    }
}
