/*
 * Builds electronic invoice XML from database records, computes the 49-digit access key with a
 * modulo-11 check digit, and relays files and keys to a web service client for reception and
 * authorization. Both invoice builders read a document header, its companies, people and detail
 * lines from one shared database context. Each generates or reuses an access key and saves it on
 * the header, then assembles the factura tree with LINQ to XML and converts it to an XmlDocument.
 * A missing record, a buyer RUC that is neither 10 nor 13 characters, or a key whose length is not
 * 49 makes them return null instead of a document. The reception and authorization methods take a
 * file path or a key, and xmlAutorizado wraps an invoice file's text with the authorization
 * status, number and date.
 */
using AgricolaData;
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using WebApiRest.Services;

namespace ZalviDex.Clases
{
    /// <summary>
    /// Holds one database context and one web service client for the life of the instance, and both
    /// builders also write the tipoIdentificacionComprador field. Concurrent builds on one instance
    /// would therefore share the context, its pending changes and that field.
    /// </summary>
    public class CFuncionesComprobantesElectronicos
    {
        /// <summary>
        /// Buyer identification type written into infoFactura. Each builder sets it from the length
        /// of a RUC just before use: 05 for 10 characters, 04 for 13. Between calls it keeps the
        /// value from the last build.
        /// </summary>
        string tipoIdentificacionComprador;
        /// <summary>
        /// Web service client that the reception and authorization methods forward to; created once
        /// in the constructor.
        /// </summary>
        CSriws cSriws;
        private MelroraData.Context _context =
        new MelroraData.Context();
        /// <summary>
        /// Creates a fresh context, replacing the one made by the field initializer, and the web
        /// service client.
        /// </summary>
        public CFuncionesComprobantesElectronicos()
        {

            _context= new MelroraData.Context();
            cSriws = new CSriws();
        }
        /// <summary>
        /// Concatenates the parts in this fixed order, adds a fixed digit 1, and appends one
        /// modulo-11 check digit. With the widths the callers describe (8 date, 2 type, 13 RUC, 1
        /// environment, 3, 3, 9 sequence, 8 code, then the 1), the base has 48 digits and the
        /// result has 49. That is the length both builders test for.
        /// </summary>
        public string ClaveAcceso(string fecha, string tipoComprobante, string rucEmpresa,
                                string producionPrueba, string estab, string ptoEmi, string secuencial, string idcod)
        {
            try
            {
                // Running weighted sum of all digits of the base string.
                int cont = 0;
                // Weights run 7, 6, 5, 4, 3, 2 from the leftmost digit, then restart at 7. Weight
                // 1 is never applied because the reset happens as soon as i reaches 1.
                int i = 7;
                // String concatenation turns a null part into nothing, so a missing part shortens
                // the key and the builders' 49-character check then yields null.
                String Cadena = fecha + tipoComprobante + rucEmpresa+ producionPrueba + estab + ptoEmi + secuencial + idcod + "1";
                char[] Lista = Cadena.ToCharArray();
                int digitoModulo11;
                foreach (char item in Lista)
                {
                    // Every character must be a decimal digit, otherwise Convert.ToInt32 throws
                    // and the catch rethrows it unchanged. Example: a base of 123 sums to 1×7 +
                    // 2×6 + 3×5 = 34.
                    cont = cont + (Convert.ToInt32(item.ToString()) * i);
                    i--;
                    if (i == 1)
                    {
                        i = 7;
                    }
                }
               
                 // Continuing the example, 34 % 11 = 1 and 11 - 1 = 10, which the checks below
                 // turn into 1. A sum divisible by 11 gives 11, which becomes 0, so the check
                 // digit is always a single character.
                 digitoModulo11 = cont % 11;
                
                digitoModulo11 = 11 - (digitoModulo11);
                if (digitoModulo11 == 11)
                {
                    digitoModulo11 = 0;
                }
                if (digitoModulo11 == 10)
                {
                    digitoModulo11 = 1;
                }
                // The check digit goes last, so the key is the base string plus one character.
                Cadena = Cadena + digitoModulo11.ToString();
                return Cadena;
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Converts the LINQ to XML tree into an XmlDocument by loading it through a reader.
        /// Returns null for a null input, which both builders use as their failure result.
        /// </summary>
        private static XmlDocument GetXmlDocument(XDocument document)
        {
            if (document == null)
                return null;

            using (var xmlReader = document.CreateReader())
            {
                var xmlDocument = new XmlDocument();
                xmlDocument.Load(xmlReader);

                // When the source has a declaration, it is recreated from the same version,
                // encoding and standalone values and inserted before the first child, so it
                // precedes the root.
                if (document.Declaration != null)
                {
                    var xmlDeclaration = xmlDocument.CreateXmlDeclaration(document.Declaration.Version,
                        document.Declaration.Encoding, document.Declaration.Standalone);
                    xmlDocument.InsertBefore(xmlDeclaration, xmlDocument.FirstChild);
                }

                return xmlDocument;
            }
        }
        /// <summary>
        /// Builds the factura XML for header ComprobanteID. The issuer is the company whose
        /// IdUsuario matches person IdPersona, and the buyer data comes from the header's Empresa.
        /// It runs synchronously and returns null when a looked-up record is missing, the receptor
        /// RUC length is not 10 or 13, or the key is not 49 characters. Each call draws a new
        /// random code, so it writes and saves a new ClaveAccesoXML every time, even when it later
        /// returns null.
        /// </summary>
        public XmlDocument GetXmlFacturaAsync(int ComprobanteID, bool FEProducionOPrueba, string TipoComprobante, long IdPersona)
        {
            int porcentajeIVA = 100;
           
                // These declaration values are what GetXmlDocument later copies onto the returned
                // XmlDocument.
                var xmlDocument = new XDocument(new XDeclaration("1.0", "UTF-8", "yes"));
                var documento = _context.DocumentoCabecera.FirstOrDefault(c => c.IdDocumentoCabecera == ComprobanteID);
                var usuarioRecpetor = _context.Personas.FirstOrDefault(c => c.IdPersona == IdPersona);
                // The issuer is found through the person passed in, not through the document
                // header.
                var emisor = _context.Empresas.FirstOrDefault(c => c.IdUsuario == usuarioRecpetor.IdUsuario);
                // Each missing record ends the build with GetXmlDocument(null), that is, a null
                // result.
                if (documento == null)
                {
                    xmlDocument = null;
                    return GetXmlDocument(null);
                }
                // The receptor is the company attached to the header. Its RUC length later decides
                // the buyer identification type, while buyer name, RUC and address are read from
                // documento.Empresa directly.
                var receptor = _context.Empresas.FirstOrDefault(c => c.IdEmpresa == documento.Empresa.IdEmpresa);
                if (receptor == null)
                {
                    xmlDocument = null;
                    return GetXmlDocument(null);
                }
                var FacturaCliente = _context.Personas.FirstOrDefault(c => c.IdPersona == documento.IdPersona);
                if (FacturaCliente == null)
                {
                    xmlDocument = null;
                    return GetXmlDocument(null);
                }
                // Detail lines are loaded once and reused by the detail loop. An empty list still
                // produces a factura, with an empty detalles element.
                var facturaDescripcion = _context.DocumentoDetalles.Where(c => c.IdDocumentoCabecera == documento.IdDocumentoCabecera).ToList();
                if (facturaDescripcion == null)
                {
                    xmlDocument = null;
                    return GetXmlDocument(null);
                }
                //GENERACION DE LA CLAVE DE ACCESO
                string CLAVE_ACCESO;
                Random random = new Random();
                // Random eight-digit code padded with leading zeros (42 becomes 00000042), so it
                // always fills its eight positions of the key.
                string Codnumerico = random.Next(0, 100000000).ToString("D8");
                // Environment setting from the application config. It is written as-is into
                // infoTributaria, but for the key only 1 passes through. Any other value,
                // including a missing setting, is encoded as 2.
                string ambiente = ConfigurationManager.AppSettings["AmbienteSri"];
                // Secuencial must have the form establishment-point-number: 001-002-000000123
                // gives 001, 002 and 000000123. Fewer than three parts throws
                // IndexOutOfRangeException, and only the number part is trimmed before going into
                // the key.
                string[] partes = documento.Secuencial.Split('-');
                if (ambiente == "1")
                {
                    CLAVE_ACCESO = ClaveAcceso(documento.FechaCreacion.Value.ToString("ddMMyyyy"),
                                  "01", /*TIPO COMPROBANTE - LONGITUD -->2*/
                                  emisor.Ruc, /*RUC DEL EMISOR - LONGITUD --> 13*/
                                  "1", /*AMBIENTE - PRUEBA --> 1 - PRODUCCION -->2*/
                                  partes[0].ToString(), /*ESTABLECIMIENTO - LONGITUD -->3*/
                                  partes[1].ToString(), /*PTO.EMISION - LONGITUD --> 3*/
                                  partes[2].ToString().Trim(), /* #FACTURA  - LONGITUD --> 9*/
                                  Codnumerico); /*CODIGO NUMERICO  - LONGITUD --> 8*/
                                                /*EL ULTIMO DIGITO CORRESPONDE AL DIGITO MODULO 11*/

                    //GUARDAR LA CLAVE DE ACCESO GENERADA 

                    documento.ClaveAccesoXML = CLAVE_ACCESO;
                    // The key is saved before the length check, so a key of another length is
                    // still stored on the header.
                    _context.SaveChanges();
                }

                else
                {
                    CLAVE_ACCESO = ClaveAcceso(documento.FechaCreacion.Value.ToString("ddMMyyyy"),
                                 "01", /*TIPO COMPROBANTE - LONGITUD -->2*/
                                  emisor.Ruc, /*RUC DEL EMISOR - LONGITUD --> 13*/
                                  "2", /*AMBIENTE - PRUEBA --> 1 - PRODUCCION -->2*/
                                  partes[0].ToString(), /*ESTABLECIMIENTO - LONGITUD -->3*/
                                  partes[1].ToString(), /*PTO.EMISION - LONGITUD --> 3*/
                                  partes[2].ToString().Trim(), /* #FACTURA  - LONGITUD --> 9*/
                                  Codnumerico); /*CODIGO NUMERICO  - LONGITUD --> 8*/
                                                /*EL ULTIMO DIGITO CORRESPONDE AL DIGITO MODULO 11*/

                    //GUARDAR LA CLAVE DE ACCESO GENERADA 

                    documento.ClaveAccesoXML = CLAVE_ACCESO;
                    _context.SaveChanges();
                }



                // 49 is the length ClaveAcceso produces when every part has its expected width. A
                // RUC or sequence of another width changes it, and the method falls through to a
                // null result.
                if (CLAVE_ACCESO.Length == 49)
                {

                    // Children are added in the order infoTributaria, infoFactura, detalles,
                    // infoAdicional, and that order is the element order of the output.
                    XElement Factura = new XElement("factura",
                       new XAttribute("version", "1.1.0"),
                         new XAttribute("id", "comprobante"));

                    // Issuer data plus the key. estab, ptoEmi and secuencial repeat the Secuencial
                    // parts used in the key, with secuencial written untrimmed here.
                    XElement infoTributaria = new XElement("infoTributaria",
                                          new XElement("ambiente", ambiente),
                                          new XElement("tipoEmision", "1"),
                                          new XElement("razonSocial", emisor.RazonSocial),
                                          new XElement("ruc", emisor.Ruc),
                                          new XElement("claveAcceso", CLAVE_ACCESO.ToString()),
                                          new XElement("codDoc", "01"),//01 -->Factura
                                          new XElement("estab", partes[0].ToString()),
                                          new XElement("ptoEmi", partes[1].ToString()),
                                          new XElement("secuencial", partes[2].ToString()),
                                          new XElement("dirMatriz", emisor.Direccion));

                    Factura.Add(infoTributaria);
                    // The identification type depends on the receptor RUC length, and the client's
                    // RUC must not be blank. A 13-character RUC gives 04, a 10-character one gives
                    // 05, and an 11-character one ends the build with null.
                    if (receptor.Ruc.Length == 10 && !string.IsNullOrWhiteSpace(FacturaCliente.Ruc))
                    {
                        tipoIdentificacionComprador = "05";
                    }
                    else if (receptor.Ruc.Length == 13 && !string.IsNullOrWhiteSpace(FacturaCliente.Ruc))
                    {
                        tipoIdentificacionComprador = "04";

                    }
                    else
                    {
                        xmlDocument = null;
                        return GetXmlDocument(null);
                    }
                    // ObligadoLlevarContabilidad is compared with true, so any other value gives
                    // NO.
                    string _ObligadoLlevarContabilidad = "";
                    if(emisor.ObligadoLlevarContabilidad == true)
                    {
                        _ObligadoLlevarContabilidad = "SI";
                    }
                    else
                    {
                        _ObligadoLlevarContabilidad = "NO";

                    }
                    // Buyer fields come from the header's company, and totalDescuento is always
                    // 0.00 in this builder.
                    XElement infoFactura = new XElement(
                       "infoFactura",
                           new XElement("fechaEmision", documento.FechaCreacion.Value.ToString("dd/MM/yyyy")),
                           new XElement("dirEstablecimiento", emisor.Direccion),
                           new XElement("obligadoContabilidad", _ObligadoLlevarContabilidad),
                           new XElement("tipoIdentificacionComprador", tipoIdentificacionComprador),
                           new XElement("razonSocialComprador", documento.Empresa.RazonSocial),
                           new XElement("identificacionComprador", documento.Empresa.Ruc),
                           new XElement("direccionComprador", documento.Empresa.Direccion),
                           new XElement("totalSinImpuestos", documento.ComprobantevSubtotal),
                           new XElement("totalDescuento", "0.00"));
                    // Exactly one totalImpuesto is written. A zero header IVA total declares
                    // percentage code 0 with ComprobantevSubtotal0 as base. Otherwise the entry
                    // uses code 2 with ComprobantevSubtotal12 as base and the IVA total as value.
                    if (documento.ComprobantevIvatotal == 0.00m)
                    {
                        XElement totalImpuesto = new XElement("totalConImpuestos");
                        var item = new XElement("totalImpuesto");
                        item = new XElement("totalImpuesto");
                        item.Add(new XElement("codigo", "2"));
                        item.Add(new XElement("codigoPorcentaje", "0"));
                        item.Add(new XElement("baseImponible", documento.ComprobantevSubtotal0));
                        item.Add(new XElement("valor", "0.00"));
                        totalImpuesto.Add(item);
                        infoFactura.Add(totalImpuesto);
                    }
                    else
                    {
                        XElement totalImpuesto = new XElement("totalConImpuestos");
                        var item = new XElement("totalImpuesto");
                        item = new XElement("totalImpuesto");
                        item.Add(new XElement("codigo", "2"));//IVA
                        item.Add(new XElement("codigoPorcentaje", "2"));//Porcentaje12
                        item.Add(new XElement("baseImponible", documento.ComprobantevSubtotal12));
                        item.Add(new XElement("valor", documento.ComprobantevIvatotal));
                        totalImpuesto.Add(item);
                        infoFactura.Add(totalImpuesto);
                    }
                    // propina is always 0.00, and importeTotal is the header total, which is also
                    // the single payment amount below.
                    infoFactura.Add(new XElement("propina", "0.00"));
                    infoFactura.Add(new XElement("importeTotal", documento.ComprobantevTotal));
                    infoFactura.Add(new XElement("moneda", "DÓLAR"));

                    // One payment entry with form code 20 and a one-day term, covering the full
                    // header total.
                    XElement pagos = new XElement("pagos");
                    var pago = new XElement("pago");
                    pago = new XElement("pago");
                    pago.Add(new XElement("formaPago", "20"));
                    pago.Add(new XElement("total", documento.ComprobantevTotal));
                    pago.Add(new XElement("plazo", "1"));
                    pago.Add(new XElement("unidadTiempo", "dias"));
                    pagos.Add(pago);
                    infoFactura.Add(pagos);
                    Factura.Add(infoFactura);
                    // detalles receives one new detalle element per detail line, in list order.
                    XElement detalles = new XElement(
                      "detalles");
                    XElement detalle = new XElement(
                         "detalle");
                    //DETALLE 
                    foreach (var item in facturaDescripcion)
                    {
                        // Each detail line runs its own product query against the context.
                        var productos = _context.Productos.FirstOrDefault(c => c.IdProducto == item.IdProducto);
                        // A line without a matching product falls back to code 001 for both codes,
                        // the header description, and a zero-rate tax entry with value 0.00.
                        if (productos == null)
                        {
                            detalle = new XElement(
                              "detalle");
                            detalle.Add(new XElement("codigoPrincipal", "001"));
                            detalle.Add(new XElement("codigoAuxiliar", "001"));
                            detalle.Add(new XElement("descripcion", documento.Descripcion ?? " "));
                            detalle.Add(new XElement("cantidad", item.Cantidad));
                            detalle.Add(new XElement("precioUnitario", item.Precio));
                            detalle.Add(new XElement("descuento", "0.00"));
                            detalle.Add(new XElement("precioTotalSinImpuesto", item.SubTotal));
                            XElement impuesto = new XElement("impuestos");
                            var impuestoItem = new XElement("impuesto");
                            impuestoItem = new XElement("impuesto");
                            impuestoItem.Add(new XElement("codigo", "2"));
                            impuestoItem.Add(new XElement("codigoPorcentaje", "0"));
                            impuestoItem.Add(new XElement("tarifa", "0"));
                            impuestoItem.Add(new XElement("baseImponible", item.SubTotal));
                            impuestoItem.Add(new XElement("valor", "0.00"));
                            impuesto.Add(impuestoItem);
                            detalle.Add(impuesto);
                            detalles.Add(detalle);
                        }
                        else
                        {
                            detalle = new XElement(
                              "detalle");
                            // Missing product codes or names are written as a single space rather
                            // than omitted, so every detalle has the same child elements.
                            detalle.Add(new XElement("codigoPrincipal", productos.Codigo ?? " "));// codigo product 
                            detalle.Add(new XElement("codigoAuxiliar", productos.CodigoAuxiliar ?? " "));//codigo producto 
                            detalle.Add(new XElement("descripcion", productos.Nombre ?? " "));
                            detalle.Add(new XElement("cantidad", item.Cantidad));
                            detalle.Add(new XElement("precioUnitario", item.Precio));
                            detalle.Add(new XElement("descuento", "0.00"));
                            detalle.Add(new XElement("precioTotalSinImpuesto", item.SubTotal));
                            XElement impuesto = new XElement("impuestos");
                            var impuestoItem = new XElement("impuesto");
                            impuestoItem = new XElement("impuesto");
                            impuestoItem.Add(new XElement("codigo", "2"));
                            // A product with no tax record, or a zero tarifa, gets code 0 and
                            // value 0.00. Otherwise its tax code and tarifa are copied, and the
                            // value is the line's Total minus SubTotal: SubTotal 10.00 and Total
                            // 11.20 give 1.20. The value is taken from the line amounts, not
                            // recomputed from tarifa.
                            if(productos != null)
                            if ((productos.Impuesto?.Tarifa ?? 0) == 0)
                            {
                                impuestoItem.Add(new XElement("codigoPorcentaje", "0"));
                                impuestoItem.Add(new XElement("tarifa", "0"));
                                impuestoItem.Add(new XElement("baseImponible", item.SubTotal));
                                impuestoItem.Add(new XElement("valor", "0.00"));
                            }
                            else
                            {
                                impuestoItem.Add(new XElement("codigoPorcentaje", productos.Impuesto.Codigo));
                                impuestoItem.Add(new XElement("tarifa", productos.Impuesto.Tarifa));
                                impuestoItem.Add(new XElement("baseImponible", item.SubTotal));
                                impuestoItem.Add(new XElement("valor", item.Total - item.SubTotal));

                            }
                           
                            
                            impuesto.Add(impuestoItem);
                            detalle.Add(impuesto);
                            detalles.Add(detalle);
                        }

                    }

                    Factura.Add(detalles);


                    // A single campoAdicional named Email carries the client's Correo, or an empty
                    // value when Correo is null or empty, so the element is always present.
                    XElement informacionAdicional = new XElement("infoAdicional");
                    var campoAdicional = new XElement("campoAdicional");
                    campoAdicional.Add(new XAttribute("nombre", "Email"));
                    if (!String.IsNullOrEmpty(FacturaCliente.Correo))
                    {
                        campoAdicional.Value = FacturaCliente.Correo;
                    }
                    else

                    { campoAdicional.Value = ""; }
                    informacionAdicional.Add(campoAdicional);

                    Factura.Add(informacionAdicional);
                    // The factura root joins the declared document only after all children are
                    // built, and the whole document is then converted for return.
                    xmlDocument.Add(Factura);
                    return GetXmlDocument(xmlDocument);

                }
                else
                {
                    xmlDocument = null;

                }

            
            return GetXmlDocument(null);
        }
        /// <summary>
        /// Builds the same factura structure for header ComprobanteID, but takes issuer data from
        /// the company with the header's IdEmpresa and buyer data from the header's person. Unlike
        /// GetXmlFacturaAsync, it reuses an existing ClaveAccesoXML, so repeated calls keep the
        /// same key. It also groups tax totals by product tax code and carries line discounts, the
        /// header's payment form and FechaEmision.
        /// </summary>
        public XmlDocument GetXmlFacturaManualAsync(int ComprobanteID, bool FEProducionOPrueba, long  IdEmpresa)
        {
            int porcentajeIVA = 100;
           
                var xmlDocument = new XDocument(new XDeclaration("1.0", "UTF-8", "yes"));
                var documento = _context.DocumentoCabecera.FirstOrDefault(c => c.IdDocumentoCabecera == ComprobanteID);
                if (documento == null)
                {
                    xmlDocument = null;
                    return GetXmlDocument(null);
                }
                var FacturaCliente = _context.Personas.FirstOrDefault(c => c.IdPersona == documento.IdPersona);
                // receptor, found by the header's IdEmpresa, supplies the issuer fields of the
                // XML. emisor, found through the Empresa navigation, is only checked for
                // existence.
                var receptor = _context.Empresas.FirstOrDefault(c => c.IdEmpresa == documento.IdEmpresa);
                var emisor = _context.Empresas.FirstOrDefault(c => c.IdEmpresa == documento.Empresa.IdEmpresa);
                if (emisor == null)
                {
                    xmlDocument = null;
                    return GetXmlDocument(null);
                }
                // Same query as FacturaCliente. Its RUC must not be blank for the identification
                // type, and its Correo fills the Email field.
                var emisorManual = _context.Personas.FirstOrDefault(c => c.IdPersona == documento.IdPersona);
                if (emisorManual == null)
                {
                    xmlDocument = null;
                    return GetXmlDocument(null);
                }
                // Loaded once, then used both for the tax grouping and for the detail loop.
                var facturaDescripcion = _context.DocumentoDetalles.Where(c => c.IdDocumentoCabecera == documento.IdDocumentoCabecera).ToList();
                if (facturaDescripcion == null)
                {
                    xmlDocument = null;
                    return GetXmlDocument(null);
                }
                //GENERACION DE LA CLAVE DE ACCESO
                string CLAVE_ACCESO;
                Random random = new Random();
                string Codnumerico = random.Next(0, 100000000).ToString("D8");
                string ambiente = ConfigurationManager.AppSettings["AmbienteSri"];
                string[] partes = documento.Secuencial.Split('-');
                // An existing key on the header is reused as-is and nothing is saved. Only headers
                // without a key get a new one built from the random code.
                if (!string.IsNullOrEmpty(documento.ClaveAccesoXML))
                {
                    CLAVE_ACCESO = documento.ClaveAccesoXML;
                }
                else if (ambiente == "1")
                {
                    // In environment 1 the key uses the RUC of the header's Empresa, otherwise the
                    // receptor's RUC. The config value is passed as the environment digit, so a
                    // missing or multi-character value changes the key length and the method
                    // returns null. A non-digit value throws inside ClaveAcceso.
                    CLAVE_ACCESO = ClaveAcceso(documento.FechaCreacion.Value.ToString("ddMMyyyy"),
                                  "01", /*TIPO COMPROBANTE - LONGITUD -->2*/
                                  documento.Empresa.Ruc, /*RUC DEL EMISOR - LONGITUD --> 13*/
                                  ambiente, /*AMBIENTE - PRUEBA --> 1 - PRODUCCION -->2*/
                                  partes[0].ToString(), /*ESTABLECIMIENTO - LONGITUD -->3*/
                                  partes[1].ToString(), /*PTO.EMISION - LONGITUD --> 3*/
                                  partes[2].ToString().Trim(), /* #FACTURA  - LONGITUD --> 9*/
                                  Codnumerico); /*CODIGO NUMERICO  - LONGITUD --> 8*/


                    //GUARDAR LA CLAVE DE ACCESO GENERADA 

                    documento.ClaveAccesoXML = CLAVE_ACCESO;
                    _context.SaveChanges();
                }

                else
                {
                    CLAVE_ACCESO = ClaveAcceso(documento.FechaCreacion.Value.ToString("ddMMyyyy"),
                                 "01", /*TIPO COMPROBANTE - LONGITUD -->2*/
                                 receptor.Ruc, /*RUC DEL EMISOR - LONGITUD --> 13*/
                                  ambiente, /*AMBIENTE - PRUEBA --> 1 - PRODUCCION -->2*/
                                  partes[0].ToString(), /*ESTABLECIMIENTO - LONGITUD -->3*/
                                  partes[1].ToString(), /*PTO.EMISION - LONGITUD --> 3*/
                                  partes[2].ToString().Trim(), /* #FACTURA  - LONGITUD --> 9*/
                                  Codnumerico); /*CODIGO NUMERICO  - LONGITUD --> 8*/


                    //GUARDAR LA CLAVE DE ACCESO GENERADA 

                    documento.ClaveAccesoXML = CLAVE_ACCESO;
                    _context.SaveChanges();
                }



                // A reused stored key is also checked here, so a stored key of another length
                // gives null as well.
                if (CLAVE_ACCESO.Length == 49)
                {

                    XElement Factura = new XElement("factura",
                       new XAttribute("version", "1.1.0"),
                         new XAttribute("id", "comprobante"));

                    // Issuer fields come from receptor, the company with the header's IdEmpresa.
                    XElement infoTributaria = new XElement("infoTributaria",
                                          new XElement("ambiente", ambiente),
                                          new XElement("tipoEmision", "1"),
                                          new XElement("razonSocial", receptor.RazonSocial),
                                          new XElement("ruc", receptor.Ruc),
                                          new XElement("claveAcceso", CLAVE_ACCESO.ToString()),
                                          new XElement("codDoc", "01"),//01 -->Factura
                                          new XElement("estab", partes[0].ToString()),
                                          new XElement("ptoEmi", partes[1].ToString()),
                                          new XElement("secuencial", partes[2].ToString()),
                                          new XElement("dirMatriz", receptor.Direccion));

                    Factura.Add(infoTributaria);
                    // Here the type depends on the client's RUC length: 10 characters give 05, 13
                    // give 04, and any other length returns null.
                    if (FacturaCliente.Ruc.Length == 10 && !string.IsNullOrWhiteSpace(emisorManual.Ruc))
                    {
                        tipoIdentificacionComprador = "05";
                    }
                    else if (FacturaCliente.Ruc.Length == 13 && !string.IsNullOrWhiteSpace(emisorManual.Ruc))
                    {
                        tipoIdentificacionComprador = "04";

                    }
                    else
                    {
                        xmlDocument = null;
                        return GetXmlDocument(null);
                    }
                    string _ObligadoLlevarContabilidad = "";
                    if (receptor.ObligadoLlevarContabilidad == true)
                    {
                        _ObligadoLlevarContabilidad = "SI";
                    }
                    else
                    {
                        _ObligadoLlevarContabilidad = "NO";

                    }
                    // fechaEmision uses FechaEmision, while the key was built from FechaCreacion,
                    // so the two dates can differ. totalDescuento takes the header's discount
                    // total.
                    XElement infoFactura = new XElement(
                       "infoFactura",
                           new XElement("fechaEmision", documento.FechaEmision.ToString("dd/MM/yyyy")),
                           new XElement("dirEstablecimiento", receptor.Direccion),
                           new XElement("obligadoContabilidad", _ObligadoLlevarContabilidad),
                           new XElement("tipoIdentificacionComprador", tipoIdentificacionComprador),
                           new XElement("razonSocialComprador", FacturaCliente.RazonSocial),
                           new XElement("identificacionComprador", FacturaCliente.Ruc),
                           new XElement("direccionComprador", FacturaCliente.Direccion),
                           new XElement("totalSinImpuestos", documento.ComprobantevSubtotal),
                           new XElement("totalDescuento", documento.ComprobantevDescuentoTotal));
                    // UN totalImpuesto POR TARIFA, CON LA BASE Y EL IVA DE SUS LINEAS
                    XElement totalImpuesto = new XElement("totalConImpuestos");
                    // Groups lines by their product's tax code, putting any line whose lookup
                    // yields no code under 0. Each group becomes one totalImpuesto: base is the
                    // sum of SubTotal, value is the sum of Total minus SubTotal. Lines of SubTotal
                    // 10 and 5 under code 2 with totals 11.20 and 5.60 give base 15 and value
                    // 1.80. No lines leaves totalConImpuestos empty, and grouping costs one
                    // product query per line.
                    foreach (var tarifa in facturaDescripcion.GroupBy(c => _context.Productos.Where(p => p.IdProducto == c.IdProducto).Select(p => p.Impuesto.Codigo).FirstOrDefault() ?? "0"))
                    {
                        var item = new XElement("totalImpuesto");
                        item.Add(new XElement("codigo", "2"));//IVA
                        item.Add(new XElement("codigoPorcentaje", tarifa.Key));
                        item.Add(new XElement("baseImponible", tarifa.Sum(c => c.SubTotal)));
                        item.Add(new XElement("valor", tarifa.Sum(c => c.Total - c.SubTotal)));
                        totalImpuesto.Add(item);
                    }
                    infoFactura.Add(totalImpuesto);
                    infoFactura.Add(new XElement("propina", "0.00"));
                    infoFactura.Add(new XElement("importeTotal", documento.ComprobantevTotal));
                    infoFactura.Add(new XElement("moneda", "DÓLAR"));

                    XElement pagos = new XElement("pagos");
                    var pago = new XElement("pago");
                    pago = new XElement("pago");
                    // The payment form code comes from the header's FormaPago, falling back to 20
                    // when there is none or it has no code.
                    pago.Add(new XElement("formaPago", documento.FormaPago?.Codigo ?? "20"));
                    pago.Add(new XElement("total", documento.ComprobantevTotal));
                    pago.Add(new XElement("plazo", "1"));
                    pago.Add(new XElement("unidadTiempo", "dias"));
                    pagos.Add(pago);
                    infoFactura.Add(pagos);
                    Factura.Add(infoFactura);
                    XElement detalles = new XElement(
                      "detalles");
                    XElement detalle = new XElement(
                         "detalle");
                    //DETALLE 
                    foreach (var item in facturaDescripcion)
                    {
                        var productos = _context.Productos.FirstOrDefault(c => c.IdProducto == item.IdProducto);
                        if (productos == null)
                        {
                            detalle = new XElement(
                              "detalle");
                            detalle.Add(new XElement("codigoPrincipal", "001"));
                            detalle.Add(new XElement("codigoAuxiliar", "001"));
                            detalle.Add(new XElement("descripcion", documento.Descripcion ?? " "));
                            detalle.Add(new XElement("cantidad", item.Cantidad));
                            detalle.Add(new XElement("precioUnitario", item.Precio));
                            // Line discounts come from ValorDescuento, written as 0 when it is
                            // null.
                            detalle.Add(new XElement("descuento", item.ValorDescuento ?? 0m));
                            detalle.Add(new XElement("precioTotalSinImpuesto", item.SubTotal));
                            XElement impuesto = new XElement("impuestos");
                            var impuestoItem = new XElement("impuesto");
                            impuestoItem = new XElement("impuesto");
                            impuestoItem.Add(new XElement("codigo", "2"));
                            impuestoItem.Add(new XElement("codigoPorcentaje", "0"));
                            impuestoItem.Add(new XElement("tarifa", "0"));
                            impuestoItem.Add(new XElement("baseImponible", item.SubTotal));
                            impuestoItem.Add(new XElement("valor", "0.00"));
                            impuesto.Add(impuestoItem);
                            detalle.Add(impuesto);
                            detalles.Add(detalle);
                        }
                        else
                        {
                            detalle = new XElement(
                              "detalle");
                            detalle.Add(new XElement("codigoPrincipal", productos.Codigo ?? " "));// codigo product 
                            detalle.Add(new XElement("codigoAuxiliar", productos.CodigoAuxiliar ?? " "));//codigo producto 
                            detalle.Add(new XElement("descripcion", productos.Nombre ?? " "));
                            detalle.Add(new XElement("cantidad", item.Cantidad));
                            detalle.Add(new XElement("precioUnitario", item.Precio));
                            detalle.Add(new XElement("descuento", item.ValorDescuento ?? 0m));
                            detalle.Add(new XElement("precioTotalSinImpuesto", item.SubTotal));
                            XElement impuesto = new XElement("impuestos");
                            var impuestoItem = new XElement("impuesto");
                            impuestoItem = new XElement("impuesto");
                            impuestoItem.Add(new XElement("codigo", "2"));

                            // In this builder a zero-rate product keeps its own tax code when it
                            // has one, falling back to 0. Taxed products are handled as in the
                            // other builder: code and tarifa copied, value Total minus SubTotal.
                            if ((productos.Impuesto?.Tarifa ?? 0) == 0)
                            {
                                impuestoItem.Add(new XElement("codigoPorcentaje", productos.Impuesto?.Codigo ?? "0"));
                                impuestoItem.Add(new XElement("tarifa", "0"));
                                impuestoItem.Add(new XElement("baseImponible", item.SubTotal));
                                impuestoItem.Add(new XElement("valor", "0.00"));
                            }
                            else
                            {
                                impuestoItem.Add(new XElement("codigoPorcentaje", productos.Impuesto.Codigo));
                                impuestoItem.Add(new XElement("tarifa", productos.Impuesto.Tarifa));
                                impuestoItem.Add(new XElement("baseImponible", item.SubTotal));
                                impuestoItem.Add(new XElement("valor", item.Total - item.SubTotal));

                            }
                           
                            impuesto.Add(impuestoItem);
                            detalle.Add(impuesto);
                            detalles.Add(detalle);
                        }
                    }

                    Factura.Add(detalles);


                    XElement informacionAdicional = new XElement("infoAdicional");
                    var campoAdicional = new XElement("campoAdicional");
                    campoAdicional.Add(new XAttribute("nombre", "Email"));
                    // The Email value comes from emisorManual, the header's person, or is empty
                    // when that person has no Correo.
                    if (!String.IsNullOrEmpty(emisorManual.Correo))
                    {
                        campoAdicional.Value = emisorManual.Correo;
                    }
                    else

                    { campoAdicional.Value = ""; }
                    informacionAdicional.Add(campoAdicional);

                    Factura.Add(informacionAdicional);
                    // Converted through GetXmlDocument, which keeps the UTF-8 declaration created
                    // at the start.
                    xmlDocument.Add(Factura);
                    return GetXmlDocument(xmlDocument);

                }
                else
                {
                    xmlDocument = null;

                }

           
            return GetXmlDocument(null);
        }

        /// <summary>
        /// Reads the file at path, Base64-encodes the whole content and passes it to the test
        /// reception call. Read errors propagate to the caller.
        /// </summary>
        public CRespuestaRecepcion RecepcionComprobantePrueba(string path)
        {
            byte[] manual_bytes = File.ReadAllBytes(path);
            return cSriws.RecepcionComprobantePrueba(System.Convert.ToBase64String(manual_bytes));
        }
        /// <summary>
        /// Same encoding as the test variant, but routed to the client's
        /// RecepcionComprobanteooffline call.
        /// </summary>
        public CRespuestaRecepcion RecepcionComprobanteProducccion(string path)
        {
            byte[] manual_bytes = File.ReadAllBytes(path);
            return cSriws.RecepcionComprobanteooffline(System.Convert.ToBase64String(manual_bytes));
        }
        /// <summary>
        /// Forwards the access key unchanged to the test authorization call.
        /// </summary>
        public CRespuestaAutorizacion AutorizacionComprobantePrueba(string claveAcceso)
        {

            return cSriws.AutorizacionComprobantePrueba(claveAcceso);
        }
        /// <summary>
        /// Writes an autorizacion document to patchOUT with the status, number and date, the text
        /// of the file at patchCData inside a CDATA section, and an empty mensajes element. Returns
        /// false without writing when any of the three values is null or empty. It also returns
        /// false when reading, parsing or saving throws, since the catch handles every exception.
        /// </summary>
        public bool xmlAutorizado(string patchCData, string patchOUT,
         string estadoAutorizado, string numeroAutorizado, string fechaAutorizado)
        {
            try
            {
                string body;
                // SE CREA EL DOCUMENTO PARA EL XML
                if (!string.IsNullOrEmpty(estadoAutorizado) && !string.IsNullOrEmpty(numeroAutorizado) && !string.IsNullOrEmpty(fechaAutorizado))
                {
                    var xmlDoc = new XmlDocument(); //Represents an XML document, 
                                                    // Initializes a new instance of the XmlDocument class.          
                    XmlDeclaration xmldecl;
                    xmldecl = xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", "yes");
                    // The new document has no root yet, so root is null, and InsertBefore with a
                    // null reference node appends the declaration as the first node.
                    XmlNode root = xmlDoc.DocumentElement;
                    xmlDoc.InsertBefore(xmldecl, root);
                    // CREACION DE LA ETIQUETA QUE CONTENDRA EL COMPROBANTE AUTORIZADO
                    XmlElement element_autorizacion = xmlDoc.CreateElement("autorizacion");
                    xmlDoc.AppendChild(element_autorizacion);
                    // CREACION DE LA ETIQUETA ESTADO
                    XmlElement element_estado = xmlDoc.CreateElement("estado");
                    element_estado.AppendChild(xmlDoc.CreateTextNode(estadoAutorizado));
                    element_autorizacion.AppendChild(element_estado);
                    // CREACION DE LA ETIQUETA NUM AUTORIZACION
                    XmlElement element_numAuto = xmlDoc.CreateElement("numeroAutorizacion");
                    element_numAuto.AppendChild(xmlDoc.CreateTextNode(numeroAutorizado));
                    element_autorizacion.AppendChild(element_numAuto);
                    // CREACION DE LA ETIQUETA FECHAAUTORIZADO
                    XmlElement element_fechaAuto = xmlDoc.CreateElement("fechaAutorizacion");
                    // fechaAutorizacion carries a class attribute whose value is its own element
                    // name.
                    element_fechaAuto.SetAttribute("class", "fechaAutorizacion");
                    element_fechaAuto.AppendChild(xmlDoc.CreateTextNode(fechaAutorizado));
                    element_autorizacion.AppendChild(element_fechaAuto);

                    // OBTENER EL ARCHIVO FACTURA ORIGINAL Y AGREGAR DATOS NECESARIOS


                    body = File.ReadAllText(patchCData);
                    // Loading the text into docXml makes malformed XML throw here, before anything
                    // is saved, so the method returns false for it.
                    XmlDocument docXml = new XmlDocument();
                    docXml.LoadXml(body);
                    //// CREACION DE LA ETIQUETA CDATA PARA CONTENER EL COMPROBANTE AUTORIZADO
                    XmlElement element_comprobante = xmlDoc.CreateElement("comprobante");
                    // The comprobante element holds the raw file text as CDATA, so its markup is
                    // kept verbatim rather than escaped or nested as elements.
                    element_comprobante.AppendChild(xmlDoc.CreateCDataSection(body.ToString()));
                    element_autorizacion.AppendChild(element_comprobante);
                    // CREACION DE LA ETIQUETA MENSAJES
                    XmlElement element_mensajes = xmlDoc.CreateElement("mensajes");
                    element_autorizacion.AppendChild(element_mensajes);
                    // GUARDAMOS EL XML YA AUTORIZADO CON RESPECTO FORMATO REQUERIDO

                    xmlDoc.Save(patchOUT);
                    return true;
                }

            }
            catch (Exception ex)
            {
                string e = "";

            }
            // Reached when one of the three values was missing or an exception was caught.
            return false;
        }
        /// <summary>
        /// Forwards the key to the client's AutorizacionComprobanteoffline call. No test or
        /// production choice is made here.
        /// </summary>
        public CRespuestaAutorizacion AutorizacionComprobante(string claveAcceso)
        {


            return cSriws.AutorizacionComprobanteoffline(claveAcceso);
        }

    }
}
