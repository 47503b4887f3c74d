/*
 * Serves the reimbursement-invoice screens. Index lists electronic reimbursement documents for a
 * date range and optional filters, counts them by state, and builds the filter combos scoped to
 * the user's active company. ValidarPorcentajeCodigo turns a tax record and a taxable base into a
 * tax amount for client-side forms. The two remaining JSON actions return the same tax combo. All
 * clients, helpers and the data context are fields created per controller instance, so each
 * request works with its own context.
 */
using AgricolaData.Entities;
using ZalviDex.Clases;
using ZalviDex.Controllers;
using ZalviDex.Models;
using ZalviDex.Util;
using ApoloData;
using ApoloProcess;
using ApoloReport;
using Efacturity.Logic;
using Efacturity.Logic.OrdenFacturacion;
using Efacturity.Logic.Productos;
using Efacturity.Logic.Services;
using Efacturity.Models;
using Efacturity.Models.Services;
using Efacturity.Models.Services.Responses;
using Microsoft.AspNet.Identity;
using NLog;
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using WebEfacturity.Classes;
using WebEfacturity.Infraestructure.Util;

namespace AgricolaMVC.Controllers
{
    public partial class FacturaReembolsoController : Controller
    {
        private DocumentosElectronicosClient documentosElectronicosClient;
        private CatalogosClient catalogosClient;
        private readonly CFuncionesComprobantesElectronicos cFuncionesComprobantes;
        private readonly Logger _logger = LogManager.GetLogger("AppDomainLog");
        private readonly Logger _log = LogManager.GetLogger("DebugLogger");
        private readonly Logger _logM = LogManager.GetLogger("MonitorDomainLog");
        private readonly ZalviDex.Clases.ClassCombos classCombos = new ZalviDex.Clases.ClassCombos();
        private readonly ArchivoOrdenClass dlArchivo = new ArchivoOrdenClass();
        private readonly FacturacionClass facturacionClass = new FacturacionClass();
        private readonly EnvioCorreoClass dlCorreo = new EnvioCorreoClass();
        private readonly ProductosClient ClaseProducto = new ProductosClient();
        private ConteoDocumentosClass conteoDocumentosClass;
        /// <summary>
        /// The constructor assigns a new Context over this one, so Index and
        /// ValidarPorcentajeCodigo query the constructor's instance.
        /// </summary>
        private Context _context = new Context();
        private ImpuestosId impuestosId = new ImpuestosId();
        private readonly OrdenFacturacionClient ClaseOrdenFacturacion = new OrdenFacturacionClient();
        private readonly AlertController alertController = new AlertController();
        private readonly PersonasClient ClasePersona = new PersonasClient();
        private readonly WebApiRest.Services.PassStoreKS.Signer firma = new WebApiRest.Services.PassStoreKS.Signer();
        private readonly WhatsAppMensajeClass WhatsAppMensaje = new WhatsAppMensajeClass();
        private readonly ValidarDocumentosClass ValidarFactura = new ValidarDocumentosClass();
        private ZalviDex.Services.Enum.NotificationType tipoNotificacion = ZalviDex.Services.Enum.NotificationType.success;
        private string mensajeResultadoAutorizacion = "El documento se envio correctamente al SRI";

        /// <summary>
        /// Creates the service clients and the document-count helper that the actions use, and
        /// replaces the data context.
        /// </summary>
        public FacturaReembolsoController()
        {
            _context = new Context();
            conteoDocumentosClass = new ConteoDocumentosClass();
            documentosElectronicosClient = new DocumentosElectronicosClient();
            catalogosClient = new CatalogosClient();
            cFuncionesComprobantes = new CFuncionesComprobantesElectronicos();
        }

        /// <summary>
        /// Every filter is optional: missing dates default to the current month, and the other
        /// filters are passed through to the listing call as given.
        /// </summary>
        public ActionResult Index(DateTime? desde, DateTime? hasta, long? idTipoDoc, long? idPersona, string estado, string codigo, long? IdFormaPago)
        {
            // For a request on the 15th of March with no dates, desde becomes March 1.
            if (!desde.HasValue)
            {
                //Se obtiene el primer día del mes actual
                desde = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            }
            if (!hasta.HasValue)
            {
                // The range ends the day before the same date next month: desde January 1 gives
                // hasta January 31, while desde January 15 gives hasta February 14.
                hasta = desde.Value.AddMonths(1).AddDays(-1);
            }

            // The company lookup below relies on this id being read from the identity as a long.
            long IdUsuario = User.Identity.GetUserId<long>();

            var documentosElectronicos = documentosElectronicosClient.ListarDocumentosReembolsoElectronicos(desde, hasta, estado, "", codigo, idTipoDoc, idPersona, IdFormaPago);

            #region numDocs
            var numDocTotales = documentosElectronicos.Count();
            // A null DocAutorizado or DocFirmado flag counts as false, so such documents are left
            // out of these totals.
            var numDocEnviados = documentosElectronicos.Count(x => (x.DocAutorizado ?? false));
            var numDocFirmados = documentosElectronicos.Count(x => (x.DocFirmado ?? false));
            var numDocRecibidos = documentosElectronicos.Count(x => (x.DocFirmado ?? false));
            // The emitted, not-sent, voided, collected and error totals come from the client's own
            // count over the same materialized list.
            var numeroDocumentos = documentosElectronicosClient.GetConteoDocumentos(documentosElectronicos.ToList());
            // The first active user-company link decides the company. Without one, the user is
            // sent home with an error alert before any combo is built.
            var empresa = _context.UsuariosxEmpresas.FirstOrDefault(c => (c.Activo == true) && (c.IdUsuario == IdUsuario));
            if (empresa == null) { TempData["notification"] = alertController.Alerts("Facturas de reembolso", "El usuario no pertenece a una empresa.", ZalviDex.Services.Enum.NotificationType.error); return RedirectToAction("Index", "Home"); }
            #endregion

            ViewBag.IdTipoDocumento = classCombos.ListarComboTipoDocumentoSRI(idTipoDoc, empresa.IdEmpresa);
            ViewBag.IdPersona = classCombos.ListarComboProveedoresFactura(idPersona, empresa.IdEmpresa);
            // The document-number combo is built only from listed documents with a non-empty
            // Secuencial, with codigo as the selected value.
            ViewBag.IdCodDocumento = classCombos.ListarNumDocReembolso(documentosElectronicos.Where(x => !string.IsNullOrEmpty(x.Secuencial)).Select(x => x.Secuencial).ToList(), codigo);
            ViewBag.IdFormaPago = classCombos.ListarComboFormaPago(IdFormaPago);

            ListarDocumentosElectronicosViewModel model = new ListarDocumentosElectronicosViewModel
            {
                DocumentoElectronicos = documentosElectronicos.ToList(),
                FechaDesde = desde ?? DateTime.Now.Date,
                FechaHasta = hasta ?? DateTime.Now.Date,
                IdTipoDocumento = idTipoDoc,
                IdPersona = idPersona,
                NumDocEnviados = numDocEnviados,
                NumDocFirmados = numDocFirmados,
                NumDocRecibidos = numDocRecibidos,
                NumDocTotales = numDocTotales,
                NumDocEmitidos = numeroDocumentos.NumDocsEmitidos,
                NumDocNoEnviados = numeroDocumentos.NumDocsNoEnviados,
                NumDocAnulados = numeroDocumentos.NumDocsAnulados,
                NumDocCobrados = numeroDocumentos.NumDocsCobrados,
                TipoSeleccionTab = estado ?? "",
                NumDocumentosError = numeroDocumentos.NumDocsErrores,
                ImpresionPos = empresa?.Empresa?.ImpresionPos ?? false
            };

            return View(model);
        }

        /// <summary>
        /// Finds the tax record by primary key and treats a null Tarifa as 0. The amount is the
        /// base times Tarifa divided by 100. baseImponible is parsed with the current culture, and
        /// an unparseable string throws a FormatException.
        /// </summary>
        [HttpPost]
        public JsonResult ValidarPorcentajeCodigo(long id, string valor, string baseImponible, string FechaAplica)
        {
            #region Tarifa
            var tarifa = _context.Impuestos.Find(id);
            var CalculoSiHayBase = (Convert.ToDecimal(baseImponible) * ((tarifa.Tarifa ?? 0) / 100));

            #endregion

            PeticionPorcentajeCodigoModel resultado = new PeticionPorcentajeCodigoModel
            {
                Exitoso = true,
                Mensaje = "",
                CalculoSiHayBase = CalculoSiHayBase.ToString("F"),
                Porcentaje = CalculoSiHayBase
            };

            return Json(resultado);
        }

        /// <summary>
        /// tipoSeleccion and AplicaImpuesto do not affect the result; the same tax combo is
        /// returned on every call.
        /// </summary>
        public JsonResult GetCodigosRetencion(string tipoSeleccion, string AplicaImpuesto)
        {
            SelectList comboTarifaRetencion = classCombos.ListarComboImpuesto(null, false);
            return Json(comboTarifaRetencion);
        }
        /// <summary>
        /// Returns the same tax combo as GetCodigosRetencion, whatever arguments are passed.
        /// </summary>
        public JsonResult GetDescripcionCodigo(string tipoSeleccion, string AplicaImpuesto)
        {
            SelectList comboTarifaRetencion = classCombos.ListarComboImpuesto(null, false);
            return Json(comboTarifaRetencion);
        }
    }
}
