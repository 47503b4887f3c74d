/*
 * Pushes one invoice to the SRI by hand: it validates the document, reuses or builds its access
 * key, prepares and signs the XML, submits it, queries authorization, and then either starts the
 * PDF or emails the customer. Every step works on the shared _context, and later steps read what
 * earlier ones saved, such as the key, the signed path and the route row. The AppSettings value
 * "AmbienteSri" picks the branch: "1" calls EnviarDocumentosElectronicosSri and
 * ObtenerDocumentosElectronicosSri, while any other value reads the signed file and uses the
 * test-service calls. The outcome reaches the user through TempData["notification"] and a
 * redirect.
 */
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using Efacturity.Logic;
using Efacturity.Logic.General;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.WebSockets;
using System.Runtime.Remoting.Messaging;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using Twilio.Types;
using Twilio.Rest.Api.V2010.Account;
using ZalviDex.Services.Enum;
using Efacturity.Logic.Log;
using AgricolaData.UtilitariosGenerales.Enums;

namespace AgricolaMVC.Controllers
{
    public partial class OrdenFacturacionController : Controller
    {
        #region Difusión de Facturas
        /// <summary>
        /// Returns a redirect to RevisionDocumento when validation fails and to the
        /// DocumentosElectronicos index after submission. It returns null when either the company
        /// or the TbrutasXml row for the document is not found.
        /// </summary>
        public async Task<ActionResult> EnviarDocumentoManualSri(long IdDocumentoCabecera)
        {
            try
            {
                // Only an active document is loaded here, while ValidarFactura checks the invoice
                // separately by id.
                DocumentoCabecera documentoven = _context.DocumentoCabecera.FirstOrDefault(c => c.Activo && c.IdDocumentoCabecera == IdDocumentoCabecera);
                ModeloBaseRespuesta documentoventavalida = ValidarFactura.ValidacionFacturaAntesEnvio(IdDocumentoCabecera);

                // On a failed check, the user goes back to the review page with the validator's
                // message and nothing is saved.
                if (!documentoventavalida.Exitoso)
                {
                    TempData["notification"] = alertController.Alerts("Información", documentoventavalida.Mensaje, NotificationType.error);
                    return RedirectToAction("RevisionDocumento", new { id = IdDocumentoCabecera });
                }
                UsuariosxEmpresa Usuario;

                // A null IdUsuario becomes 0, which skips the customer lookup below and leaves
                // Cliente as a new, empty Persona.
                long IdUsuario = documentoven.IdUsuario.GetValueOrDefault();
                Usuario = _context.UsuariosxEmpresas.FirstOrDefault(c => c.IdUsuario == IdUsuario);

                var ambiente = ConfigurationManager.AppSettings["AmbienteSri"];
                Persona Cliente = new Persona();

                if (IdUsuario > 0)
                {
                    Cliente = _context.Personas.FirstOrDefault(C => C.Activo && C.IdUsuario == documentoven.Persona.IdUsuario);
                }

                // The random value is zero-padded to eight digits, so 4521 becomes "00004521". It
                // is only used when a new key has to be built.
                Random rand = new Random();
                int value = rand.Next(0, 100000000);
                var CodigoNumerico = value.ToString("D8");
                // Secuencial is split on hyphens and the first three parts go into the key, so
                // "001-002-000000123" yields "001", "002" and "000000123" (the third part is
                // trimmed).
                string[] textoComprobanteVenta = documentoven.Secuencial.Split('-');
                string xmlClaveAcceso;

                // A stored key is reused, so a repeated submission keeps the same access key.
                // Otherwise both environment branches build a key with document code "01" and the
                // configured ambiente, then save it at once.
                if (documentoven.ClaveAccesoXML != null && documentoven.ClaveAccesoXML != "")
                    xmlClaveAcceso = documentoven.ClaveAccesoXML;
                else
                {
                    if (ambiente == "1")
                    {
                        xmlClaveAcceso = ClaveAcceso(documentoven.FechaEmision.ToString("ddMMyyyy"), "01", documentoven.Empresa.Ruc, ambiente, textoComprobanteVenta[0].ToString(), textoComprobanteVenta[1].ToString(), textoComprobanteVenta[2].ToString().Trim(), CodigoNumerico);
                        documentoven.ClaveAccesoXML = xmlClaveAcceso;
                        await _context.SaveChangesAsync();
                    }
                    else
                    {
                        xmlClaveAcceso = ClaveAcceso(documentoven.FechaEmision.ToString("ddMMyyyy"), "01", documentoven.Empresa.Ruc, ambiente, textoComprobanteVenta[0].ToString(), textoComprobanteVenta[1].ToString(), textoComprobanteVenta[2].ToString().Trim(), CodigoNumerico);
                        documentoven.ClaveAccesoXML = xmlClaveAcceso;
                        await _context.SaveChangesAsync();
                    }
                }

                // Blocks the request until ConversionXmlFirmarXADES finishes, before the
                // TbrutasXml row is looked up.
                Task.Run(async () => await ConversionXmlFirmarXADES(documentoven, xmlClaveAcceso)).GetAwaiter().GetResult();

                FirmaXmlDto firmaXmlDto = new FirmaXmlDto();
                // The long id goes through text to int, so an id above int.MaxValue, for example
                // 3000000000, fails to parse and leaves 0.
                int TryParseIdComprabante = 0;
                int.TryParse(documentoven.IdDocumentoCabecera.ToString(), out TryParseIdComprabante);
                firmaXmlDto.Id = TryParseIdComprabante;
                firmaXmlDto.ComprobantevTipo = "06";
                firmaXmlDto.RucEmpresa = Cliente.Ruc;

                // The routes row is matched on FkComprobanteVenta against the int id set just
                // above.
                TbrutasXml comprobanteFirmar = _context.TbrutasXmls.FirstOrDefault(r => r.FkComprobanteVenta == firmaXmlDto.Id);
                Tbdatosfacturacionelectronica rutasdatosFE;

                Empresa empresa = _context.Empresas.FirstOrDefault(c => c.IdEmpresa == documentoven.Empresa.IdEmpresa);

                //Parametro para saber la ruta donde está el certificado digital XAdES-BES
                if (empresa != null)
                {
                    if (comprobanteFirmar != null)
                    {
                        // Takes the company's active electronic-billing data, which
                        // FirmaDocumentoXades receives together with the routes row.
                        rutasdatosFE = _context.Tbdatosfacturacionelectronicas.FirstOrDefault(e => e.Activo && e.FkEmpresa == documentoven.Empresa.IdEmpresa);


                        if (comprobanteFirmar != null)
                        {
                            try
                            {
                                // After signing, the same path, built from a fixed folder, the
                                // access key and ".xml", is written to both the document and the
                                // routes row, and DocFirmado is set to true.
                                Task.Run(async () => await FirmaDocumentoXades(comprobanteFirmar, rutasdatosFE)).GetAwaiter().GetResult();
                                DocumentoCabecera documentoenviado = _context.DocumentoCabecera.FirstOrDefault(c => c.IdDocumentoCabecera == firmaXmlDto.Id);
                                documentoenviado.pathDocFirmado = @"C:\PruebasFacturacion\\documentosfirmados\\" + xmlClaveAcceso + ".xml";
                                comprobanteFirmar.RutaFirmado = @"C:\PruebasFacturacion\\documentosfirmados\\" + xmlClaveAcceso + ".xml";

                                documentoenviado.DocFirmado = true;


                                int rptathDoc = await _context.SaveChangesAsync();

                            }
                            catch (Exception e)
                            {
                                // On a signing error, the exception message is stored in
                                // pathDocFirmado and DocFirmado is cleared. Execution still goes
                                // on to the submission below.
                                string ex = e.Message;
                                DocumentoCabecera documentoenviado = _context.DocumentoCabecera.FirstOrDefault(c => c.IdDocumentoCabecera == firmaXmlDto.Id);
                                documentoenviado.pathDocFirmado = ex;
                                documentoenviado.DocFirmado = false;
                                int rpta = await _context.SaveChangesAsync();
                            }

                            RespuestaRecepcionSri respuestarecepcion = new RespuestaRecepcionSri();

                            if (ambiente == "1")
                            {
                                respuestarecepcion = Task.Run(async () => await EnviarDocumentosElectronicosSri(IdDocumentoCabecera)).GetAwaiter().GetResult();
                            }
                            else
                            {
                                // The test branch sends the raw bytes of the file at RutaFirmado.
                                // This method only sets that path when signing succeeds.
                                byte[] comprobanteEnBytes = System.IO.File.ReadAllBytes(comprobanteFirmar.RutaFirmado);

                                Task.Run(async () => await CallSriPruebasAsync(comprobanteEnBytes)).GetAwaiter().GetResult();
                            }
                            if (ambiente == "1")
                            {
                                int vTryParseIdComprabante = 0;
                                int.TryParse(IdDocumentoCabecera.ToString(), out vTryParseIdComprabante);

                                AutorizacionDto autorizacionDto = new AutorizacionDto();
                                autorizacionDto.Id = vTryParseIdComprabante;

                                // The authorization result is not inspected here. GenerarPdfAsync
                                // is started without being awaited, and the user lands on the
                                // pending tab.
                                RespuestaAutorizacionSri respuestaautorizacionsri = Task.Run(async () => await ObtenerDocumentosElectronicosSri(autorizacionDto)).GetAwaiter().GetResult();
                                Task<bool> Pdf = GenerarPdfAsync(IdDocumentoCabecera);

                                return RedirectToAction("Index", "DocumentosElectronicos", new { area = "", tab = "tab-pendientes" });
                            }
                            else
                            {
                                int vTryParseIdComprabante = 0;
                                int.TryParse(IdDocumentoCabecera.ToString(), out vTryParseIdComprabante);

                                AutorizacionDto autorizacionDto = new AutorizacionDto();
                                autorizacionDto.Id = vTryParseIdComprabante;

                                // Authorization in the test environment is queried by access key
                                // and returns a bool. The customer email is only sent when it is
                                // true.
                                bool respuestaautorizarSriPruebas = Task.Run(async () => await ObtenerDocumentosElectronicosSriPruebas(xmlClaveAcceso)).GetAwaiter().GetResult();

                                if (respuestaautorizarSriPruebas)
                                {
                                    bool respuestaenvio = await dlCorreo.EnviarCorreoAsync(IdDocumentoCabecera);

                                    // DocEnviar is only marked and saved when the email call
                                    // reports success.
                                    if (respuestaenvio == true)
                                    {
                                        documentoven.DocEnviar = true;
                                        await _context.SaveChangesAsync();
                                    }
                                }
                                else
                                {
                                    // These are class members, not locals, so on the success path
                                    // the notification below shows whatever values they already
                                    // hold.
                                    tipoNotificacion = NotificationType.error;
                                    mensajeResultadoAutorizacion = "El documento no se envio al SRI, por un error.";
                                }
                            }

                            TempData["notification"] = alertController.Alerts("Registro", mensajeResultadoAutorizacion, tipoNotificacion);
                            return RedirectToAction("Index", "DocumentosElectronicos");
                        }
                    }
                }

                // Reached only when the company or the routes row is missing.
                return null;
            }
            catch (Exception ex)
            {
                // Any exception in the steps above ends here: the full exception text is logged
                // and the user is sent to the pending tab with a generic error.
                TempData["notification"] = alertController.Alerts("Registro", "El documento no se envio al SRI, por un error.", NotificationType.error);
                _log.Error("OrdenFacturacion - EnviarDocumentoManualSri: " + ex.ToString());
                return RedirectToAction("Index", "DocumentosElectronicos", new { area = "", tab = "tab-pendientes" });
            }

        }
        #endregion
    }
}
