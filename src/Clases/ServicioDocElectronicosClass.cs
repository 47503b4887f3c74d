/*
 * Finds stored electronic documents that are signed and have XML but are not yet authorized, and
 * asks the tax authority's SOAP authorization service about each one by its access key. For an
 * authorized invoice it saves the authorized XML copy, marks the header as authorized with its
 * date, builds the printable PDF and emails the document. All work goes through one shared
 * database context. The last authorization reply is kept in a field that the batch loop reads
 * again after each query, so the query must run before that read.
 */
using AgricolaData.Entities;
using MelroraData;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using WebApiRest.Services;
using AgricolaData.ViewModel;
using ZalviDex.SRI;
using System.Web;

namespace ZalviDex.Clases
{
    public class ServicioDocElectronicosClass
    {

        /// <summary>
        /// Shared by all methods, so entities loaded in one method and saved in another belong to
        /// the same change tracker. The constructor replaces this initial instance.
        /// </summary>
        Context _context = new Context();
        readonly CFuncionesComprobantesElectronicos cFuncionesComprobantes;
        /// <summary>
        /// Overwritten by each call to AutorizacionComprobanteoffline; the batch loop reads its
        /// Comprobantes again when writing the authorized XML.
        /// </summary>
        CRespuestaAutorizacion RespuestaAutorizacion = new CRespuestaAutorizacion();

        EnvioCorreoClass dlCorreo = new EnvioCorreoClass();
        FacturacionClass facturacionClass = new FacturacionClass();


        public ServicioDocElectronicosClass()
        {
            _context = new Context();
            cFuncionesComprobantes = new CFuncionesComprobantesElectronicos();
        }





        /// <summary>
        /// Returns false as soon as one authorization query fails, leaving any later pending
        /// documents unprocessed in this run; returns true once every pending document has been
        /// visited. The HTTP context is passed through only to the mail sender.
        /// </summary>
        public async Task<bool> EnvioDocumentosPendientesAutorizacion(HttpContext CurrentHttpContext)
        {
            // The != true tests also match null if the column is nullable. The list is fully
            // loaded before the loop, so the saves and queries made inside it run on the same
            // context only after this query has finished.
            List<DocumentoCabecera> ListaDocPendientes = _context.DocumentoCabecera.Where(c => c.DocAutorizado != true && c.DocXmlGenerado == true && c.DocFirmado == true).ToList();

           
            foreach (var itemPendiente in ListaDocPendientes)
            {
                // The reply object returned here is the same instance stored in the
                // RespuestaAutorizacion field, so both names refer to this document's answer until
                // the next iteration.
                CRespuestaAutorizacion Respuesta = AutorizacionComprobanteoffline(itemPendiente.ClaveAccesoXML);

                if (Respuesta == null)
                {
                    return false;
                }

                // Only the first authorization entry is used; a reply with an empty list skips the
                // document without changing it.
                List<Autorizacion> Aut = Respuesta.Comprobantes;

                if (Aut.Count > 0)
                {
                    string num = "";
                    string Estado;

                    
                    if (Aut[0].Estado == null)
                    {
                        Estado = "";
                    }
                    if (Aut[0].NumeroAutorizacion == null)
                    {
                        num = "";
                    }
                    else
                    {
                        num = Aut[0].NumeroAutorizacion.ToString();
                    }
                    string ident, errror, mensajes = "", info = "";
                    if (Aut[0].Mensajes.Count != 0)
                    {
                        if (Aut[0].Mensajes[0].Identificador == null)
                        {
                            ident = "";
                        }
                        else
                        {
                            ident = Aut[0].Mensajes[0].Identificador.ToString();
                        }

                        if (Aut[0].Mensajes[0].Tipo == null)
                        {
                            errror = "";

                        }
                        else
                        {
                            errror = Aut[0].Mensajes[0].Tipo.ToString();
                        }

                        if (Aut[0].Mensajes[0].mensajes == null)
                        {
                            mensajes = "";
                        }
                        else
                        {
                            mensajes = Aut[0].Mensajes[0].mensajes.ToString();
                        }

                        if (Aut[0].Mensajes[0].InformacionAdicional == null)
                        {
                            info = "";
                        }
                        else
                        {
                            info = Aut[0].Mensajes[0].InformacionAdicional.ToString();
                        }
                    }
                    string Fechaaut, TipoDocum;

                    if (Aut[0].FechaAutorizacion == null)
                    {
                        Fechaaut = "";
                    }
                    else
                    {
                        Fechaaut = Aut[0].FechaAutorizacion.ToString();
                    }
                    string ruc = "", razonSocialCliente = "";
                    string doc;

                    // With no returned document XML nothing is saved for this key, and it stays
                    // pending for the next run.
                    if (Aut[0].Comprobante == null)
                    {
                        doc = "";
                    }
                    else
                    {
                        doc = Aut[0].Comprobante.ToString();

                        XDocument objetocomp = XDocument.Parse(Aut[0].Comprobante.ToString());
                        if (!string.IsNullOrEmpty(objetocomp.ToString()))
                        {
                            // FirstOrDefault gives null when the tag is absent; both values are
                            // only read from the returned XML here.
                            razonSocialCliente = objetocomp.Descendants("razonSocial").Select(item => item.Value).FirstOrDefault();
                            ruc = objetocomp.Descendants("ruc").Select(item => item.Value).FirstOrDefault();

                            string rutaArchivoXML = @"C:\FacturasSRI\";


                            // Only invoices in the AUTORIZADO state are stored and sent; any other
                            // state or document type is left pending in the database.
                            if (objetocomp.ToString().Substring(0, 100).Contains("factura") && Aut[0].Estado == "AUTORIZADO")
                            {
                                DocumentoCabecera itemCabecera = _context.DocumentoCabecera.FirstOrDefault(c => c.ClaveAccesoXML == itemPendiente.ClaveAccesoXML);
                                // Headers flagged as a loaded billing order are skipped, even
                                // though they are authorized.
                                if (itemCabecera.EsOrdenFacturacionCargada != true)
                                {
                                    TbrutasXml _rutainformacionxml = _context.TbrutasXmls.FirstOrDefault(c => c.FkComprobanteVenta == itemPendiente.IdDocumentoCabecera);


                                    // When the authorized XML cannot be written, the header is
                                    // left untouched and the loop moves to the next pending
                                    // document, so it will be queried again later.
                                    if (!cFuncionesComprobantes.xmlAutorizado(_rutainformacionxml.RutaFirmado, @"C:\PruebasFacturacion\documentosautorizados\" + itemPendiente.ClaveAccesoXML + ".xml", RespuestaAutorizacion.Comprobantes[0].Estado, itemPendiente.ClaveAccesoXML, RespuestaAutorizacion.Comprobantes[0].FechaAutorizacion)) continue;
                                    itemCabecera.pathDocAutorizado = @"C:\PruebasFacturacion\documentosautorizados\" + itemPendiente.ClaveAccesoXML + ".xml";
                                    // If the returned date text does not parse, the current local
                                    // time is stored instead.
                                    itemCabecera.FechaAutorizacion = DateTime.TryParse(Fechaaut, out DateTime fechaAutorizacion) ? fechaAutorizacion : DateTime.Now;
                                    itemCabecera.DocAutorizado = true;
                                    // The authorized flag is saved before the PDF and the email,
                                    // so a failure in either of those does not undo the
                                    // authorization.
                                    _context.SaveChanges();
                                    // Both results are ignored; GenerarPdfAsync records its own
                                    // outcome on the header.
                                    bool docPdf = await GenerarPdfAsync(itemCabecera.IdDocumentoCabecera);

                                    bool correoRes = await dlCorreo.EnviarCorreoConContextoAsync(itemPendiente.IdDocumentoCabecera, CurrentHttpContext);
                                }
                            }
                        }
                    }

                    string TipoComprobante = "";
                    if (TipoComprobante == "" && Aut[0].Comprobante != null)
                    {
                        if (Aut[0].Comprobante.ToString().Contains("factura"))
                        {
                            TipoComprobante = "FACTURA";
                        }
                        else if (Aut[0].Comprobante.ToString().Contains("notaCredito"))
                        {
                            TipoComprobante = "NOTA DE CREDITO";
                        }
                        else if (Aut[0].Comprobante.ToString().Contains("comprobanteRetencion"))
                        {
                            TipoComprobante = "RETENCION";
                        }
                        else if (Aut[0].Comprobante.ToString().Contains("LiquidacionCompra"))
                        {
                            XDocument objetocomp = XDocument.Parse(Aut[0].Comprobante.ToString());
                            string codDocReembolso = objetocomp.Descendants("codDocReembolso").Select(item => item.Value).FirstOrDefault();
                            if (codDocReembolso == "41")
                            {
                                TipoComprobante = "Liquidación de compras por reembolso  Codigo  41";
                            }
                            else
                            {
                                TipoComprobante = "Liquidación de compras";
                            }
                        }
                        else if (Aut[0].Comprobante.ToString().Contains("guiaRemision"))
                        {
                            TipoComprobante = "Guia Remision";
                        }

                        if (Aut[0].comprobanteRetencion == null)
                        {
                            TipoDocum = "";
                        }
                        else
                        {
                            TipoDocum = Aut[0].comprobanteRetencion.ToString();
                        }
                    }


                }

            }
            return true;
        }




        /// <summary>
        /// Returns true whenever no exception escapes, including when the PDF service returns null,
        /// so the DocRide flag, not the return value, shows whether a PDF exists.
        /// </summary>
        public async Task<bool> GenerarPdfAsync(Int64 IdDocumentoCabecera)
        {
            try
            {
                int IdDocumentoCabeceraInt = 0;
                PdfDTO pdfDTO = new PdfDTO();
                // The id is narrowed to int for the DTO; a value outside int range, such as
                // 3000000000, fails TryParse and sends Id 0.
                int.TryParse(IdDocumentoCabecera.ToString(), out IdDocumentoCabeceraInt);


                // A header that is missing or inactive makes the next lookup of Persona throw,
                // which ends in the catch block below.
                DocumentoCabecera documentoCabecera = _context.DocumentoCabecera.FirstOrDefault(C => C.Activo==true && C.IdDocumentoCabecera == IdDocumentoCabecera);

                pdfDTO.Id = IdDocumentoCabeceraInt;
                pdfDTO.RucEmpresa = documentoCabecera.Persona.Ruc;


                ViewPathPDFDTo viewPathPDFDTo = await facturacionClass.GeneracionRide(pdfDTO);

                if(viewPathPDFDTo == null)
                {
                    // The header is loaded again without the Activo filter, so the flags are
                    // written even for an inactive record.
                    DocumentoCabecera documentoCabecera1 = _context.DocumentoCabecera.FirstOrDefault(c => c.IdDocumentoCabecera == IdDocumentoCabecera);
                    documentoCabecera1.pathDocRide = "";
                    documentoCabecera1.DocRide=false;
                    _context.SaveChanges();
                }
                else
                {
                    DocumentoCabecera documentoCabecera1 = _context.DocumentoCabecera.FirstOrDefault(c => c.IdDocumentoCabecera == IdDocumentoCabecera);
                    documentoCabecera1.pathDocRide = viewPathPDFDTo.RutaPDF;
                    documentoCabecera1.DocRide = true;
                    _context.SaveChanges();
                }

                return true;
            }
            catch (Exception ex)
            {
                // The exception message is stored on the header for later inspection, and the RIDE
                // path and flag are cleared.
                DocumentoCabecera documentoCabecera1 = _context.DocumentoCabecera.FirstOrDefault(c => c.IdDocumentoCabecera == IdDocumentoCabecera);
                documentoCabecera1.MensajeErrorDocRide = ex.Message;
                documentoCabecera1.pathDocRide = "";
                documentoCabecera1.DocRide = false;
                _context.SaveChanges();

                return false;
            }
        }


        /// <summary>
        /// Returns null on any failure (network, HTTP error status, malformed XML or
        /// deserialization), which the batch loop treats as a reason to stop.
        /// </summary>
        public CRespuestaAutorizacion AutorizacionComprobanteoffline(string claveAcceso)
        {
            try
            {
                string xml = "";
                // Reset first so a reply with no RespuestaAutorizacionComprobante element returns
                // an empty object instead of the previous document's answer.
                RespuestaAutorizacion = new CRespuestaAutorizacion();
                XmlDocument xmlEnvelope = new XmlDocument();

                //* Url del Web Services de PRODUCCION  */
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(System.Configuration.ConfigurationManager.AppSettings[System.Configuration.ConfigurationManager.AppSettings["AmbienteSri"] == "2" ? "SriAutorizacionProduccion" : "SriAutorizacionPruebas"]);


                // The SOAP envelope is sent as UTF-8 XML by POST, and an XML reply is expected.
                request.ContentType = "text/xml;charset=\"utf-8\"";
                request.Accept = "text/xml";
                request.Method = "POST";

                // The envelope text for the given access key is built by CSoapXMLSRI and parsed
                // here, so invalid XML fails before any request body is written.
                xmlEnvelope.LoadXml(new CSoapXMLSRI().AutorizacionComprobanteSoap(claveAcceso));


                // The request body must be written and its stream closed before GetResponse is
                // called.
                using (Stream stream = request.GetRequestStream())
                {
                    xmlEnvelope.Save(stream);
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {

                        xml = reader.ReadToEnd();
                        XDocument xmldocu = XDocument.Parse(xml);

                        List<XElement> ListaItems = xmldocu.Descendants("RespuestaAutorizacionComprobante").ToList();

                        // If the reply holds several matching elements, each one replaces the last
                        // and only the final one is returned.
                        foreach (var item in ListaItems)
                        {
                            RespuestaAutorizacion = (CRespuestaAutorizacion)DeserializeFromXElement(item, typeof(CRespuestaAutorizacion));
                        }
                    }
                }

                return RespuestaAutorizacion;
            }
            catch (Exception)
            {

                return null;
            }
        }



        /// <summary>
        /// Builds an XmlSerializer for the requested type and reads the element through its own
        /// XmlReader, so the element must match that type's XML shape.
        /// </summary>
        public Object DeserializeFromXElement(XElement element, Type t)
        {
            try
            {
                

                using (XmlReader r = element.CreateReader())
                {
                    XmlSerializer x = new XmlSerializer(t);
                    return x.Deserialize(r);
                }

            }
            catch (Exception ex)
            {
                string detalle = ex.Message;
                // A bare throw rethrows the original exception with its stack trace, so the
                // caller's catch receives the real deserialization error.
                throw;
            }
        }
    }
}
