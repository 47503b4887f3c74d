/*
 * Manages debit notes for the signed-in user's company on top of the shared context from
 * ClienteBase. The list reads the company's active notes by creation day, person or number, then
 * splits them by status in memory with the same predicates GetConteoDocumentos counts.
 * CrearNotaDebito and EditarDocumento both check the form with Validar and copy it with its
 * computed totals through Asignar. Both then rebuild the access key with ClaveAcceso, which needs
 * Secuencial and FechaCreacion already set. Creation also reads and advances the matching
 * SecuenciaDocumento row inside one transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AgricolaData.Entities;
using Efacturity.Logic.General;
using Efacturity.Models;
using Efacturity.Models.DocumentosElectronicosNotaDebito;

namespace Efacturity.Logic.DocumentosNotaDebito
{
    /// <summary>
    /// Notas de débito de la empresa del usuario (tipo de documento SRI "05"): la lista con sus contadores, crearlas con su
    /// numeración, leerlas y editarlas mientras no estén autorizadas. El débito es un motivo con su valor; el IVA es el del
    /// impuesto escogido. Los cálculos de líneas del formulario son los de la factura (DocumentosElectronicosClient).
    /// </summary>
    public class DocumentosNotaDebitoClient : ClienteBase
    {
        /// <summary>
        /// Used both to find the numbering series by TipoDocumento.Codigo and as the document code
        /// inside the access key.
        /// </summary>
        private const string CodigoNotaDebito = "05";

        /// <summary>
        /// Las notas de la empresa creadas entre las fechas. Estado: "emitidos" (autorizadas), "noenviados", "anulados" o
        /// "errores"; vacío, todas. La fecha de emisión de la nota es su FechaCreacion (la tabla no tiene otra).
        /// </summary>
        public IEnumerable<NotaDebitoListaModel> ListarNotasDebito(DateTime? desde, DateTime? hasta, string estado, string tipoSeleccionTab, string codigo, long? idTipoDoc, long? idPersona)
        {
            long IdEmpresa = GetIdEmpresa();
            // Both bounds are whole days and the end is exclusive. For example, desde 3 March and
            // hasta 5 March keep notes created from 3 March 00:00 up to, but not including, 6
            // March 00:00. A missing bound means today.
            DateTime inicio = (desde ?? DateTime.Today).Date, fin = (hasta ?? DateTime.Today).Date.AddDays(1);
            // Persona is loaded with the header so Fila can read the business name and email after
            // the rows are materialized.
            var consulta = _context.NotaDebitoCabeceras.Include("Persona")
                .Where(c => c.Activo && c.IdEmpresa == IdEmpresa && c.FechaCreacion >= inicio && c.FechaCreacion < fin);
            // A null idPersona compares false with > 0, so no person filter is added.
            if (idPersona > 0) consulta = consulta.Where(c => c.IdPersona == idPersona);
            // The selector's placeholder text counts as no filter; otherwise the whole number must
            // match exactly.
            if (!string.IsNullOrEmpty(codigo) && codigo != "Seleccione un codigo") consulta = consulta.Where(c => c.Secuencial == codigo);
            // Rows are materialized before mapping because Fila and the status predicates run in
            // memory; the newest id comes first.
            var lista = consulta.OrderByDescending(c => c.IdNotaDebitoCabecera).ToList().Select(Fila).ToList();
            // estado takes precedence over the tab name and matching ignores case. With both empty
            // the switch gets an empty string and the default returns every row.
            switch ((string.IsNullOrEmpty(estado) ? tipoSeleccionTab ?? "" : estado).ToLowerInvariant())
            {
                case "emitidos": return lista.Where(c => c.DocAutorizado == true && c.DocAnulado != true).ToList();
                // A null DocAutorizado counts as not authorized, so such notes fall here rather
                // than in emitidos.
                case "noenviados": return lista.Where(c => c.DocAutorizado != true && c.DocAnulado != true).ToList();
                case "anulados": return lista.Where(c => c.DocAnulado == true).ToList();
                // Errado overlaps noenviados: a note that is signed but not authorized appears in
                // both tabs.
                case "errores": return lista.Where(Errado).ToList();
                default: return lista;
            }
        }

        /// <summary>
        /// Applies the same predicates as the tabs of ListarNotasDebito, so counting its default
        /// list gives each tab's size. NumDocsCobrados is always 0 for notes.
        /// </summary>
        public DocumentosElectronicosConteoPorGrupoModel GetConteoDocumentos(List<NotaDebitoListaModel> documentos)
        {
            return new DocumentosElectronicosConteoPorGrupoModel
            {
                NumDocsEmitidos = documentos.Count(c => c.DocAutorizado == true && c.DocAnulado != true),
                NumDocsNoEnviados = documentos.Count(c => c.DocAutorizado != true && c.DocAnulado != true),
                NumDocsAnulados = documentos.Count(c => c.DocAnulado == true),
                NumDocsCobrados = 0,
                NumDocsErrores = documentos.Count(Errado)
            };
        }

        /// <summary>La nota de la empresa del usuario (null si no existe), con su estado: editarla la rechaza EditarDocumento si ya está autorizada.</summary>
        public NotaDebitoModel GetDatosDocumentElectronico(long IdNotaDebitoCabecera)
        {
            long IdEmpresa = GetIdEmpresa();
            var d = _context.NotaDebitoCabeceras.Include("Persona")
                .FirstOrDefault(c => c.Activo && c.IdNotaDebitoCabecera == IdNotaDebitoCabecera && c.IdEmpresa == IdEmpresa);
            if (d == null) return null;
            var empresa = _context.Empresas.Find(IdEmpresa);
            // The note stores no tax id, so the tax is found from the rate its totals imply. For
            // example, subtotal 100 and IVA 12 give round(12 * 100 / 100) = 12, which must equal
            // an active Impuesto.Tarifa; zero IVA looks for the 0 rate. If nothing matches,
            // IdImpuesto and NombreImpuesto stay null.
            var impuesto = _context.Impuestos.FirstOrDefault(c => c.Activo && c.Tarifa == (d.ComprobantevIvatotal == 0 ? 0 : Math.Round(d.ComprobantevIvatotal * 100 / d.ComprobantevSubtotal)));
            return new NotaDebitoModel
            {
                IdNotaDebitoCabecera = d.IdNotaDebitoCabecera, IdEmpresa = d.IdEmpresa, IdPersona = d.IdPersona, IdEstablecimiento = d.IdEstablecimiento,
                IdPuntoVenta = d.IdPuntoVenta, IdFormaPago = d.IdFormaPago, IdImpuesto = impuesto?.IdImpuesto, NombreImpuesto = impuesto?.Nombre,
                NumeroDecimales = empresa?.NumDecimales ?? 2, FechaEmision = d.FechaCreacion ?? DateTime.Now, PorcentajeDescuento = 0,
                Secuencial = d.Secuencial, ClaveAccesoXML = d.ClaveAccesoXML, Descripcion = d.Descripcion, ValorMotivo = d.ComprobantevSubtotal, Info2Email = d.Info2Email,
                DocumentoModificaSecuencial = d.DocumentoModificaSecuencial, DocumentoModificaFechaAutorizacion = d.DocumentoModificaFechaAutorizacion,
                DocumentoModificaRazonModificacion = d.DocumentoModificaRazonModificacion, DocumentoModificaValorModificacion = d.DocumentoModificaValorModificacion,
                ComprobantevSubtotal = d.ComprobantevSubtotal, ComprobantevSubtotal0 = d.ComprobantevSubtotal0, ComprobantevSubtotal12 = d.ComprobantevSubtotal12 ?? 0,
                ComprobantevIvatotal = d.ComprobantevIvatotal, ComprobantevTotal = d.ComprobantevTotal,
                DocFirmado = d.DocFirmado, DocAutorizado = d.DocAutorizado, pathDocFirmado = d.pathDocFirmado, NombrePersona = d.Persona?.RazonSocial
            };
        }

        /// <summary>Guarda la nota con el siguiente número de su establecimiento y punto de venta, y sus totales.</summary>
        public NotaDebitoModel CrearNotaDebito(NotaDebitoModel modelo)
        {
            long IdEmpresa = GetIdEmpresa();
            var respuesta = new NotaDebitoModel { Exitoso = false };
            // Only an active document type flagged for the SRI with the debit note code is used to
            // pick the series.
            var tipoDocumento = _context.TipoDocumentos.FirstOrDefault(c => c.Activo && c.Codigo == CodigoNotaDebito && c.DocumentoSri == true);
            // Validar also returns the chosen Impuesto, whose rate Asignar needs; when it reports
            // an error, the series lookup below is skipped.
            var error = Validar(modelo, IdEmpresa, out var impuesto);
            using var transaccion = _context.Database.BeginTransaction(); // el número se lee y se incrementa sin que otro documento lo tome a la vez
            // The first active series row for this company, document type, establishment and point
            // of sale supplies the next number.
            var secuencia = error != null ? null : _context.SecuenciaDocumentos.FirstOrDefault(c => c.Activo && c.IdEmpresa == IdEmpresa && c.IdTipoDocumento == tipoDocumento.IdTipoDocumento
                && c.IdEstablecimiento == modelo.IdEstablecimiento && c.IdPuntoVenta == modelo.IdPuntoVenta);
            if (error == null && secuencia == null) error = "No hay numeración de notas de débito para el establecimiento y punto de venta escogidos.";
            // Returning here disposes the uncommitted transaction, so neither the note nor the
            // counter is written.
            if (error != null) { respuesta.Mensaje = error; return respuesta; }

            var establecimiento = _context.Establecimientos.Find(modelo.IdEstablecimiento);
            var puntoVenta = _context.PuntoVentas.Find(modelo.IdPuntoVenta);
            // Secuencial joins the establishment code, the point-of-sale code and the current
            // counter padded to nine digits. For example, codes 001 and 002 with counter 57 give
            // 001-002-000000057; ClaveAcceso later splits this on the dashes. The creating user is
            // taken from the current HTTP request and is null outside one.
            var cabecera = new NotaDebitoCabecera
            {
                Activo = true, IdEmpresa = IdEmpresa, IdEstablecimiento = modelo.IdEstablecimiento, IdPuntoVenta = modelo.IdPuntoVenta,
                Secuencial = establecimiento.Codigo + "-" + puntoVenta.Codigo + "-" + secuencia.SecuenciaDocumento.ToString("D9"),
                FechaCreacion = modelo.FechaEmision == default(DateTime) ? DateTime.Now : modelo.FechaEmision,
                UsuarioCreacion = System.Web.HttpContext.Current?.User?.Identity?.Name
            };
            // The counter advances only after its value has gone into Secuencial, so the next note
            // gets 58. The change is saved by the same SaveChanges as the note.
            secuencia.SecuenciaDocumento = secuencia.SecuenciaDocumento + 1;
            Asignar(cabecera, modelo, impuesto);
            // Must come after Asignar and after Secuencial and FechaCreacion are set, because the
            // key is built from the creation date and the three parts of the number.
            cabecera.ClaveAccesoXML = ClaveAcceso(cabecera, IdEmpresa);
            _context.NotaDebitoCabeceras.Add(cabecera);
            // SaveChanges assigns IdNotaDebitoCabecera, which the response returns. The commit
            // then makes the note and the new counter value durable together.
            _context.SaveChanges();
            transaccion.Commit();

            respuesta.Exitoso = true;
            respuesta.IdNotaDebitoCabecera = cabecera.IdNotaDebitoCabecera;
            respuesta.Secuencial = cabecera.Secuencial;
            respuesta.Mensaje = "Se registro correctamente el Documento";
            return respuesta;
        }

        /// <summary>Guarda los cambios de una nota que aún no se autoriza (el número no cambia).</summary>
        public NotaDebitoModel EditarDocumento(NotaDebitoModel modelo)
        {
            long IdEmpresa = GetIdEmpresa();
            var respuesta = new NotaDebitoModel { Exitoso = false, IdNotaDebitoCabecera = modelo.IdNotaDebitoCabecera };
            // The lookup is limited to active notes of the user's company, so another company's id
            // is reported as not existing.
            var cabecera = _context.NotaDebitoCabeceras.FirstOrDefault(c => c.Activo && c.IdNotaDebitoCabecera == modelo.IdNotaDebitoCabecera && c.IdEmpresa == IdEmpresa);
            Impuesto impuesto = null;
            // Checks run in order: the note exists, it is neither authorized nor voided, then
            // Validar with nueva false. That last step skips the establishment and point-of-sale
            // checks, because the number and its series do not change on edit.
            var error = cabecera == null ? "No existe el documento."
                : cabecera.DocAutorizado == true || cabecera.DocAnulado == true ? "No se puede editar documentos autorizados o anulados."
                : Validar(modelo, IdEmpresa, out impuesto, false);
            if (error != null) { respuesta.Mensaje = error; return respuesta; }

            Asignar(cabecera, modelo, impuesto);
            // A default date from the form keeps the stored creation date.
            if (modelo.FechaEmision != default(DateTime)) cabecera.FechaCreacion = modelo.FechaEmision;
            cabecera.FechaModificacion = DateTime.Now;
            cabecera.UsuarioModificacion = System.Web.HttpContext.Current?.User?.Identity?.Name;
            // La clave de acceso lleva la fecha de emisión: se genera otra.
            cabecera.ClaveAccesoXML = ClaveAcceso(cabecera, IdEmpresa);
            // The header was loaded through the context, so SaveChanges writes the changes without
            // an Add.
            _context.SaveChanges();

            respuesta.Exitoso = true;
            respuesta.Mensaje = "Cambios guardados";
            return respuesta;
        }

        /// <summary>
        /// Line calculations are delegated to a new DocumentosElectronicosClient for each call.
        /// </summary>
        public DocumentoElectronicoSubtotalesRespuesta CalcularSubtotalProducto(DocumentoElectronicoSubtotalesPeticion data, long IdEmpresa)
            => new DocumentosElectronicosClient().CalcularSubtotalProducto(data, IdEmpresa);

        /// <summary>
        /// A null item list is replaced with an empty list before delegating.
        /// </summary>
        public DocumentoElectronicoTotalesRespuesta CalcularTotalesItems(List<ItemDocumentCabeceraModel> items, long IdEmpresa)
            => new DocumentosElectronicosClient().CalcularTotalesItems(items ?? new List<ItemDocumentCabeceraModel>(), IdEmpresa);

        /// <summary>
        /// Returns the first failing rule as a message for the user, or null when every rule
        /// passes. The tax is looked up before any check, so the out parameter is set on every
        /// path. It is null when IdImpuesto is missing, not positive, or not active.
        /// </summary>
        private string Validar(NotaDebitoModel modelo, long IdEmpresa, out Impuesto impuesto, bool nueva = true)
        {
            impuesto = modelo.IdImpuesto > 0 ? _context.Impuestos.FirstOrDefault(c => c.Activo && c.IdImpuesto == modelo.IdImpuesto) : null;
            // GetIdEmpresa gives 0 when the user has no active company link.
            if (IdEmpresa == 0) return "El usuario no pertenece a una empresa.";
            if (!_context.Personas.Any(c => c.Activo && c.IdEmpresa == IdEmpresa && c.IdPersona == modelo.IdPersona)) return "Verifique que la persona sea la correcta.";
            if (nueva && !_context.Establecimientos.Any(c => c.Activo && c.IdEmpresa == IdEmpresa && c.IdEstablecimiento == modelo.IdEstablecimiento)) return "Verifique que el establecimiento sea el correcto.";
            // The point of sale must belong to the chosen establishment, not just exist.
            if (nueva && !_context.PuntoVentas.Any(c => c.Activo && c.IdPuntoVenta == modelo.IdPuntoVenta && c.IdEstablecimiento == modelo.IdEstablecimiento)) return "Verifique que el punto de venta sea el correcto.";
            if (impuesto == null) return "Escoja el impuesto (IVA) de la nota de débito.";
            if (modelo.ValorMotivo <= 0) return "El valor del motivo debe ser mayor que cero.";
            if (string.IsNullOrWhiteSpace(modelo.Descripcion)) return "Escriba la razón (motivo) de la nota de débito.";
            if (string.IsNullOrWhiteSpace(modelo.DocumentoModificaSecuencial)) return "Escriba el número de la factura que modifica (001-001-000000001).";
            return null;
        }

        /// <summary>Los datos del formulario y los totales: base = valor del motivo, IVA de la tarifa del impuesto.</summary>
        private void Asignar(NotaDebitoCabecera cabecera, NotaDebitoModel modelo, Impuesto impuesto)
        {
            // The motive value is rounded to cents with halves going away from zero, and IVA is
            // computed on that rounded base. For example, 10.005 becomes 10.01; at rate 12, IVA is
            // round(1.2012) = 1.20 and the total is 11.21.
            decimal subtotal = Math.Round(modelo.ValorMotivo, 2, MidpointRounding.AwayFromZero);
            // A null rate counts as 0, which sends the base to the 0% bucket and gives zero IVA.
            decimal tarifa = impuesto.Tarifa ?? 0;
            decimal iva = Math.Round(subtotal * tarifa / 100m, 2, MidpointRounding.AwayFromZero);
            // The person is read only so that Info2Email can default to their email when the form
            // leaves it blank.
            var persona = _context.Personas.Find(modelo.IdPersona);
            cabecera.IdPersona = modelo.IdPersona;
            // El formulario no pide forma de pago: la nota conserva la suya o toma "20" (sistema financiero), que el XML y el RIDE necesitan.
            cabecera.IdFormaPago = modelo.IdFormaPago ?? cabecera.IdFormaPago ?? _context.FormaPagos.Where(c => c.Activo && c.Codigo == "20").Select(c => (long?)c.IdFormaPago).FirstOrDefault();
            cabecera.Descripcion = modelo.Descripcion;
            cabecera.Info2Email = string.IsNullOrWhiteSpace(modelo.Info2Email) ? persona?.Correo : modelo.Info2Email;
            cabecera.DocumentoModificaSecuencial = modelo.DocumentoModificaSecuencial;
            // Without a date from the form, the authorization date comes from FechaEmision of the
            // company's active DocumentoCabecera whose Secuencial equals the modified invoice
            // number. It is null when there is no match.
            cabecera.DocumentoModificaFechaAutorizacion = modelo.DocumentoModificaFechaAutorizacion
                ?? _context.DocumentoCabecera.Where(c => c.Activo && c.IdEmpresa == cabecera.IdEmpresa && c.Secuencial == modelo.DocumentoModificaSecuencial).Select(c => (DateTime?)c.FechaEmision).FirstOrDefault();
            // Without a reason of its own, the modification reason repeats the description.
            cabecera.DocumentoModificaRazonModificacion = modelo.DocumentoModificaRazonModificacion ?? modelo.Descripcion;
            cabecera.DocumentoModificaValorModificacion = subtotal;
            cabecera.ComprobantevSubtotal = subtotal;
            // The whole base goes to the 0% bucket when the rate is zero, and to
            // ComprobantevSubtotal12 for any non-zero rate. The no-IVA and exempt buckets are
            // cleared.
            cabecera.ComprobantevSubtotal0 = tarifa == 0 ? subtotal : 0;
            cabecera.ComprobantevSubtotal12 = tarifa == 0 ? 0 : subtotal;
            cabecera.ComprobantevSubtotalNoIva = 0;
            cabecera.ComprobantevSubtotalExcento = 0;
            cabecera.ComprobantevIvatotal = iva;
            cabecera.ComprobantevTotal = subtotal + iva;
        }

        /// <summary>La clave de acceso de 49 dígitos (codDoc 05, ambiente AmbienteSri): el envío la lee de la nota ya cargada.</summary>
        private string ClaveAcceso(NotaDebitoCabecera cabecera, long IdEmpresa)
        {
            // Expects Secuencial in the form establishment-point-number; the three parts become
            // the series arguments of the key.
            var numeros = cabecera.Secuencial.Split('-');
            // "1" is used when AmbienteSri is missing from the configuration.
            string ambiente = System.Configuration.ConfigurationManager.AppSettings["AmbienteSri"] ?? "1";
            // The date is the creation date formatted ddMMyyyy and the RUC is trimmed. The numeric
            // code is eight random digits from 0 to 99999999, so each call, including every edit,
            // yields a different key.
            return new ZalviDex.Clases.FacturacionClass().ClaveAcceso((cabecera.FechaCreacion ?? DateTime.Now).ToString("ddMMyyyy"), CodigoNotaDebito,
                _context.Empresas.Find(IdEmpresa).Ruc.Trim(), ambiente, numeros[0], numeros[1], numeros[2].Trim(), new Random().Next(0, 100000000).ToString("D8"));
        }

        /// <summary>
        /// A note that is not voided counts as errored when DocFirmado is false, or when it is
        /// signed but not authorized. A null DocFirmado alone does not count as an error.
        /// </summary>
        private static bool Errado(NotaDebitoListaModel c) => c.DocAnulado != true && (c.DocFirmado == false || (c.DocFirmado == true && c.DocAutorizado != true));

        /// <summary>
        /// Builds a list row from a header. The note's single motive becomes one item of quantity 1
        /// priced at the subtotal. The row's email prefers Info2Email over the person's email, and
        /// a missing creation date shows as today.
        /// </summary>
        private static NotaDebitoListaModel Fila(NotaDebitoCabecera c)
        {
            var fila = new NotaDebitoListaModel
            {
                IdNotaDebitoCabecera = c.IdNotaDebitoCabecera, Secuencial = c.Secuencial, ClaveAccesoXML = c.ClaveAccesoXML, NombrePersona = c.Persona?.RazonSocial,
                CorreoPersona = c.Info2Email ?? c.Persona?.Correo, FechaEmision = c.FechaCreacion ?? DateTime.Today, DocumentoModificaSecuencial = c.DocumentoModificaSecuencial,
                ComprobantevSubtotal = c.ComprobantevSubtotal, ComprobantevIvatotal = c.ComprobantevIvatotal, ComprobantevTotal = c.ComprobantevTotal,
                DocFirmado = c.DocFirmado, DocAutorizado = c.DocAutorizado, DocAnulado = c.DocAnulado, pathDocFirmado = c.pathDocFirmado
            };
            fila.Items.Add(new ItemDocumentCabeceraModel { NombreProducto = c.Descripcion, Cantidad = 1, Precio = c.ComprobantevSubtotal, Subtotal = c.ComprobantevSubtotal, Ivatotal = c.ComprobantevIvatotal, Total = c.ComprobantevTotal });
            return fila;
        }
    }
}
