/*
 * Builds the billing-order listing pages: a filtered order list with counters and filter combos,
 * two partial views for one order's items or errors, and an invoice list. ListarOrdenes fills in a
 * missing date range, fetches orders through ClaseOrdenFacturacion, and counts them by flag. It
 * then uses the user's active company to fill the combo lists and packs it all into one view
 * model. The POST actions load a document by id through documentosElectronicosClient and render it
 * as a partial view.
 */
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using AgricolaMVC.Models;
using AgricolaService.Logic;
using ZalviDex.Clases;
using ZalviDex.Models;
using ApoloData;
using ApoloData.ViewModel;
using Efacturity.Logic;
using Efacturity.Logic.OrdenFacturacion;
using Efacturity.Models;
using Efacturity.Models.Combos;
using Microsoft.AspNet.Identity;
using NLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Web.Mvc;
using UtilitariosComunes;
using static System.Net.WebRequestMethods;

namespace AgricolaMVC.Controllers
{
    public partial class OrdenFacturacionController : Controller
    {

        // GET: OrdenFacturacion
        public ActionResult ListarOrdenes(DateTime? desde, DateTime? hasta, long? idTipoDoc, long? idPersona, string estado, string codigo)
        {
          
            DateTime _fechaActual = DateTime.Now;

            // A missing start date becomes the first day of the current month, so a call on the
            // 17th starts on the 1st.
            if (desde == null)
                desde = new DateTime(_fechaActual.Year, _fechaActual.Month, 1);
            // The end is one month after the start minus a day. A start on the 1st of a 30-day
            // month gives the 30th, while a supplied start on the 15th gives the 14th of the next
            // month.
            if (hasta == null)
                hasta = desde.Value.AddMonths(1).AddDays(-1);

            // The fourth filter argument is always passed as an empty string; the other filters
            // come straight from the request.
            IEnumerable<DocumentoElectronicoModel> ListaDocEmitidos = ClaseOrdenFacturacion.ListarOrdenesPorEmpresa(desde, hasta, estado, "", codigo, idTipoDoc, idPersona);
            long userId = User.Identity.GetUserId<long>();

            // The list is enumerated again by each Count here and by each ToList below.
            int NumDocTotales = ListaDocEmitidos.Count();
            int NumDocEnviados = ListaDocEmitidos.Count(x => x.DocEnviar == true);
            int NumDocFirmados = ListaDocEmitidos.Count(x => x.DocFirmado == true);
            int NumDocRecibidos = ListaDocEmitidos.Count(x => x.DocFirmado == true);

            // If the user is active in several companies, only the first match sets the company
            // used for the combos.
            UsuariosxEmpresa Empresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo && c.IdUsuario == userId);

            ViewBag.IdTipoDocumento = classCombos.ListarComboTipoDocumentoSRI(idTipoDoc, Empresa.IdEmpresa);
            ViewBag.IdPersona = classCombos.ListarComboProveedoresFactura(idPersona, Empresa.IdEmpresa);
            // Only orders with a non-empty sequence number feed the number filter, and codigo
            // keeps the current choice selected.
            ViewBag.IdCodDocumento = classCombos.ListarNumDocOrden(ListaDocEmitidos.Where(x => !string.IsNullOrEmpty(x.Secuencial)).Select(x => x.Secuencial).ToList(),codigo);
            DocumentosElectronicosConteoPorGrupoModel Contador = ClaseOrdenFacturacion.GetConteoDocumentos(ListaDocEmitidos.ToList());
            ListarDocumentosElectronicosViewModel ListarDocumentoElectronicos = new ListarDocumentosElectronicosViewModel()
            {
                DocumentoElectronicos = ListaDocEmitidos.ToList(),
                FechaDesde = desde ?? DateTime.Now.Date,
                FechaHasta = hasta ?? DateTime.Now.Date,
                IdTipoDocumento = idTipoDoc,
                IdPersona = idPersona,
                NumDocEnviados = NumDocEnviados,
                NumDocFirmados = NumDocFirmados,
                NumDocRecibidos = NumDocRecibidos,
                NumDocTotales = NumDocTotales,
                NumDocEmitidos = Contador.NumDocsEmitidos,
                NumDocNoEnviados = Contador.NumDocsNoEnviados,
                NumDocAnulados = Contador.NumDocsAnulados,
                NumDocCobrados = Contador.NumDocsCobrados,
                TipoSeleccionTab = estado??"",
                NumOrdenesCaducadas = Contador.NumOrdenesCaducadas,
                DocumentosCaducados = ClaseOrdenFacturacion.GetListaCaducados(ListaDocEmitidos.ToList()).ToList()
            };

            return View(ListarDocumentoElectronicos);
        }
        [HttpPost]
        public PartialViewResult DetalleOrdenFacturacion(long id)
        {
            // Only the order's item lines go to the partial view, not its header data.
            DocumentoElectronicoModel DocumentoElectronico = documentosElectronicosClient.GetDatosDocumentOrdenFacturacion(id);
            List<ItemDocumentCabeceraModel> Items = DocumentoElectronico.Items.ToList();
            return PartialView("_DetalleOrden", Items);
        }

        [HttpPost]
        public PartialViewResult ErroresDocumentos(long id)
        {
            DocumentoElectronicoModel DocumentoElectronico = documentosElectronicosClient.GetDatosDocumentOrdenFacturacion(id);
            // The errors are looked up from the loaded document, not from the id directly.
            List<ErroresDocumentos> erroresDocumentos = documentosElectronicosClient.ObtenerErroresDocumento(DocumentoElectronico);
            return PartialView("_ErroresDocumento", erroresDocumentos);
        }
        /// <summary>
        /// Lists invoices with no date, type or supplier filters.
        /// </summary>
        public ActionResult ListarFacturas()
        {
            ListarDocumentosViewModel  ListaDocumentosOrden = new ListarDocumentosViewModel();
            ListaDocumentosOrden = ClaseOrdenFacturacion.ListarOrdenesFacturasPorEmpresa();
            return View(ListaDocumentosOrden);
        }

    }
}
