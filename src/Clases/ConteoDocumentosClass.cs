/*
 * Decides whether a company may still issue documents under its contracted plan, and counts its
 * authorized documents. ConteoDocumentosAutorizados goes from the active company to its newest
 * active plan assignment, then to that assignment's plan type. It reports the quota, the plan
 * dates and whether the plan has lapsed. For plans with a quota, it adds up authorized documents
 * of six kinds created within the plan's dates and subtracts them from the quota.
 * CantidadDocumentos counts only DocumentoCabecera rows where the company is issuer or receiver.
 * Both methods query through one context held by the instance, and both turn any exception into a
 * plain result instead of throwing.
 */
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using NLog;
using System;
using System.Data.Entity;
using System.Linq;

namespace ZalviDex.Clases
{
    public class ConteoDocumentosClass
    {
        Logger _logger = NLog.LogManager.GetLogger("AppDomainLog");
        MelroraData.Context _context = new MelroraData.Context();
        /// <summary>
        /// Returned unchanged by getMensajePlanCaducado as the fixed text for the lapsed-plan case.
        /// </summary>
        const string planCaducado = "Su plan ha caducado o excedido el maximo de documentos emitidos, comuniquese con nuestro equipo de ventas al #";

        public ConteoDocumentosClass()
        {
            _context = new MelroraData.Context();
        }

        /// <summary>
        /// Builds a status object rather than throwing. If the company is missing or inactive, only
        /// IdEmpresa is filled and PlanCaducado is not set here. A lapsed plan or an exhausted
        /// quota sets PlanCaducado, and unlimited plans never get CantidadDocumentosDisponibles
        /// filled.
        /// </summary>
        public ConteoDocumentosUsuarios ConteoDocumentosAutorizados(long IdEmpresa, AgricolaData.ViewModel.TipoDocumentoPlan tipoDocumentoPlan)
        {
            ConteoDocumentosUsuarios retorno = new ConteoDocumentosUsuarios();
            retorno.IdEmpresa = IdEmpresa;
            try
            {
                int cantidadDocumentosEmitidos = 0;
                // Only read after being recomputed in the limited-plan branch, so this starting
                // value never reaches retorno.
                int documentosPermitidos = 1;

                int cantidadDocumentosContratados = 0;
                bool esPlanIlimitado = false;

                // The company must be active; an inactive one is treated exactly like a missing
                // one.
                Empresa empresa = _context.Empresas.FirstOrDefault(c => c.Activo && c.IdEmpresa == IdEmpresa);

                if (empresa != null)
                {
                    //saco el plan que esta contratando el Cliente
                    PlanesxUsuarios PlanxEmpresa = _context.PlanesxUsuarios.Where(c => c.Activo && c.IdEmpresa == IdEmpresa)
                                                                                .OrderByDescending(r => r.IdPlanesxUsuarios).FirstOrDefault();
                    // When several active assignments exist, the one with the highest
                    // IdPlanesxUsuarios is used; with none, the company is reported as lapsed.
                    if (PlanxEmpresa != null)
                    {
                        // A missing plan type also marks the plan as lapsed in the else branch
                        // below.
                        TipoPlanes tipoPlanes = _context.TipoPlanes.Where(c => c.IdTipoPlan == PlanxEmpresa.IdTipoPlan)
                                                                    .OrderByDescending(r => r.IdTipoPlan).FirstOrDefault();

                        if (tipoPlanes != null)
                        {
                            cantidadDocumentosContratados = tipoPlanes.CantidaDocumentosContratados;
                            // A null flag counts as a limited plan, so the quota check runs.
                            esPlanIlimitado = tipoPlanes.EsDocumentosIlimitados ?? false;
                            retorno.CantidadDocumentosContratados = cantidadDocumentosContratados;
                            retorno.EsPlanIlimitado = esPlanIlimitado;
                            if (PlanxEmpresa != null)
                            {
                                retorno.FechaInicio = PlanxEmpresa.FechaInicialPlan;
                                retorno.FechaFinal = PlanxEmpresa.FechaFinalPlan;
                                // PlanActivo comes from the plan type's own Activo flag; an
                                // exhausted quota later forces it to false.
                                retorno.PlanActivo = tipoPlanes.Activo;

                                //Validar si el plan esta vencido
                                bool PlanVencido = DateTime.Now > retorno.FechaFinal ? true : false;

                                // The comparison includes the time of day. An expired plan returns
                                // before any documents are counted, so
                                // CantidadDocumentosDisponibles stays unset.
                                if (PlanVencido)
                                {
                                    retorno.PlanCaducado = true;
                                    return retorno;
                                }
                            }
                            else
                            {
                                retorno.PlanCaducado = true;
                                return retorno;
                            }
                            // Unlimited plans skip counting entirely and keep whatever
                            // PlanCaducado and PlanActivo were set above.
                            if (!retorno.EsPlanIlimitado)
                            {
                                // TruncateTime compares calendar days only, so a document created
                                // late on the plan's last day still counts even if FechaFinalPlan
                                // carries an earlier time. These six queries are deferred and run
                                // only when Count is called.
                                var DocsAut = _context.DocumentoCabecera.Where(c => c.Activo && c.DocAutorizado == true &&
                                                                              DbFunctions.TruncateTime(c.FechaCreacion) >= DbFunctions.TruncateTime(PlanxEmpresa.FechaInicialPlan) &&
                                                                              DbFunctions.TruncateTime(c.FechaCreacion) <= DbFunctions.TruncateTime(PlanxEmpresa.FechaFinalPlan) && c.IdEmpresa == IdEmpresa);

                                var cDocsAut = _context.DocumentoCabeceraRetenciones.Where(c => c.Activo && c.DocAutorizado == true &&
                                                                               DbFunctions.TruncateTime(c.FechaCreacion) >= DbFunctions.TruncateTime(PlanxEmpresa.FechaInicialPlan) &&
                                                                               DbFunctions.TruncateTime(c.FechaCreacion) <= DbFunctions.TruncateTime(PlanxEmpresa.FechaFinalPlan) && c.IdEmpresa == IdEmpresa);

                                var NcDocsAut = _context.NotaCreditoCabeceras.Where(c => c.Activo && c.DocAutorizado == true &&
                                                                              DbFunctions.TruncateTime(c.FechaCreacion) >= DbFunctions.TruncateTime(PlanxEmpresa.FechaInicialPlan) &&
                                                                              DbFunctions.TruncateTime(c.FechaCreacion) <= DbFunctions.TruncateTime(PlanxEmpresa.FechaFinalPlan) && c.IdEmpresa == IdEmpresa);

                                var NbDocsAut = _context.NotaDebitoCabeceras.Where(c => c.Activo && c.DocAutorizado == true &&
                                                                              DbFunctions.TruncateTime(c.FechaCreacion) >= DbFunctions.TruncateTime(PlanxEmpresa.FechaInicialPlan) &&
                                                                              DbFunctions.TruncateTime(c.FechaCreacion) <= DbFunctions.TruncateTime(PlanxEmpresa.FechaFinalPlan) && c.IdEmpresa == IdEmpresa);

                                var GrDocsAut = _context.DocumentoGuiaRemisionCabeceras.Where(c => c.Activo && c.DocAutorizado == true &&
                                                                              DbFunctions.TruncateTime(c.FechaCreacion) >= DbFunctions.TruncateTime(PlanxEmpresa.FechaInicialPlan) &&
                                                                              DbFunctions.TruncateTime(c.FechaCreacion) <= DbFunctions.TruncateTime(PlanxEmpresa.FechaFinalPlan) && c.IdEmpresa == IdEmpresa);

                                var LqDocsAut = _context.DocumentoCabeceraLiquidaciones.Where(c => c.Activo && c.DocAutorizado == true &&
                                                                              DbFunctions.TruncateTime(c.FechaCreacion) >= DbFunctions.TruncateTime(PlanxEmpresa.FechaInicialPlan) &&
                                                                              DbFunctions.TruncateTime(c.FechaCreacion) <= DbFunctions.TruncateTime(PlanxEmpresa.FechaFinalPlan) && c.IdEmpresa == IdEmpresa);

                                // Each Count call sends its own query. The six totals are summed,
                                // for example 40 DocumentoCabecera + 5 retenciones + 3 notas de
                                // crédito + 2 guías = 50 emitted.
                                if (DocsAut != null && DocsAut.Count() > 0)
                                {
                                    cantidadDocumentosEmitidos = DocsAut.Count();
                                }
                                if (cDocsAut != null && cDocsAut.Count() > 0)
                                {
                                    cantidadDocumentosEmitidos = cantidadDocumentosEmitidos + cDocsAut.Count();
                                }
                                if (NcDocsAut != null && NcDocsAut.Count() > 0)
                                {
                                    cantidadDocumentosEmitidos = cantidadDocumentosEmitidos + NcDocsAut.Count();
                                }
                                if (NbDocsAut != null && NbDocsAut.Count() > 0)
                                {
                                    cantidadDocumentosEmitidos = cantidadDocumentosEmitidos + NbDocsAut.Count();
                                }
                                if (GrDocsAut != null && GrDocsAut.Count() > 0)
                                {
                                    cantidadDocumentosEmitidos = cantidadDocumentosEmitidos + GrDocsAut.Count();
                                }
                                if (LqDocsAut != null && LqDocsAut.Count() > 0)
                                {
                                    cantidadDocumentosEmitidos = cantidadDocumentosEmitidos + LqDocsAut.Count();
                                }


                                //Documentos disponibles del plan:
                                documentosPermitidos = cantidadDocumentosContratados - cantidadDocumentosEmitidos;


                                retorno.EsPlanIlimitado = esPlanIlimitado;
                                retorno.CantidadDocumentosContratados = cantidadDocumentosContratados;
                                // With a quota of 100 and 50 emitted, 50 documents remain
                                // available; 103 emitted gives -3, which is stored as is.
                                retorno.CantidadDocumentosDisponibles = documentosPermitidos;
                                // Zero is treated like a negative balance: a quota of 100 with
                                // exactly 100 emitted is already reported as lapsed and inactive.
                                if (documentosPermitidos <= 0)
                                {
                                    retorno.PlanCaducado = true;
                                    retorno.PlanActivo = false;
                                }
                            }
                        }
                        else
                        {
                            retorno.PlanCaducado = true;
                        }
                    }
                    else
                    {
                        retorno.PlanCaducado = true;
                    }
                }
                // Also reached for a missing or inactive company, returning the object with only
                // IdEmpresa filled.
                return retorno;
            }
            catch (Exception)
            {
                // Any failure, such as a query error, is reported as a lapsed plan and not logged,
                // so the result leans toward refusing rather than allowing.
                retorno.PlanCaducado = true;
                return retorno;
            }
        }

        /// <summary>
        /// Counts active, authorized DocumentoCabecera rows where the company is either issuer or
        /// receiver. It ignores plan dates and the other five document tables.
        /// </summary>
        public int CantidadDocumentos(long IdEmpresa)
        {
            int retorno = 0;
            try
            {
                // ToList loads full rows into memory, and the count is taken afterwards on the
                // lists.
                var doc1 = _context.DocumentoCabecera.Where(c => c.Activo && c.DocAutorizado == true && c.IdEmpresa == IdEmpresa).ToList();
                var doc2 = _context.DocumentoCabecera.Where(c => c.Activo && c.DocAutorizado == true && c.IdEmpresaReceptora == IdEmpresa).ToList();
                // A row whose IdEmpresa and IdEmpresaReceptora both equal the id appears in both
                // lists and is counted twice; for example, 10 issued plus 4 received, with 1 in
                // both, gives 14.
                retorno = doc1.Count() + doc2.Count();


                return retorno;
            }
            catch (Exception)
            {

                // retorno is only assigned after both loads succeed, so any failure yields 0.
                return retorno;
            }
        }

        public string getMensajePlanCaducado() { return planCaducado; }
    }
}
