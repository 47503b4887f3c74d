/*
 * Builds the option lists for the application's dropdowns. Each method returns a System.Web.Mvc
 * SelectList built from a value field, a text field and a preselected value, which is the ID
 * argument where one is passed. Most methods read active rows through the shared _context, add a
 * placeholder row keyed 0, and project every row into a new object whose label joins a code and a
 * name. They then sort by key, so the placeholder lands ahead of any positive key. The ListarNum
 * methods instead find the signed-in user's first active company link and list that company's
 * document sequence strings. Two lists are read from XML files under FilesUtils, and the month and
 * year lists are generated by counters with no database access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using MelroraData;
using AgricolaData.Entities;
using Efacturity.Models;
using Microsoft.AspNet.Identity;
using NLog;

namespace ZalviDex.Clases
{
    public class ClassCombos
    {
        /// <summary>
        /// Row for ListarResoluciones. Both properties hold the same "codigo" attribute read from
        /// the XML file, except the placeholder, whose value "0" differs from its text.
        /// </summary>
        private class ListaResoluciones
        {
            public string NumerodeResolucion { get; set; }
            public string codResolucion { get; set; }
        }
        /// <summary>
        /// Row for ListarComboNumDecimales. The int is used for sorting and is the posted value;
        /// the string is the label shown.
        /// </summary>
        private class ListaNumDecimales
        {
            public int NumDecimales { get; set; }
            public string codNumDecimales { get; set; }
        }
        /// <summary>
        /// Wraps a bank so that the SelectList value and text fields are named IdBancoCliente and
        /// NombredeBancodeCliente instead of the Banco entity's own property names.
        /// </summary>
        public class ListaBancoCliente
        {
            public long IdBancoCliente { get; set; }
            public string NombredeBancodeCliente { get; set; }
        }
        /// <summary>
        /// Wrapper that exposes a TipoDocumento key under the field name
        /// IdTipoDocumentoObjetoRetencion, so a form can bind it to a property with that name.
        /// </summary>
        public class ListaIdTipoDocumentoObjetoRetencion
        {
            public long IdTipoDocumentoObjetoRetencion { get; set; }
            public string Nombre { get; set; }
        }
        /// <summary>
        /// Month entry: NumMes is the posted value and Codigo is the two-digit label.
        /// </summary>
        public class ItemMes
        {
            public long NumMes { get; set; }
            public string Codigo { get; set; }
        }
        /// <summary>
        /// Year entry built by ListarComboAnio; the value and the label carry the same number.
        /// </summary>
        public class itemNumAnio
        {
            public long NumAnio { get; set; }
            public string Codigo { get; set; }
        }
        /// <summary>
        /// Destination establishment row. ListarComboEstablecimientoDestino fills only the key and
        /// Codigo, so Direccion is null in the returned list.
        /// </summary>
        public class ItemEstablecimientoDestino
        {
            public long IdEstablecimientoDestino { get; set; }
            public string Codigo { get; set; }
            public string Direccion { get; set; }
        }
        /// <summary>
        /// Document option used by the ListarDocumentos methods. Depending on the caller and the
        /// branch taken, the key comes from DocumentoCabecera or from DocumentoCabeceraLiquidacion.
        /// </summary>
        public class ListaDocumentosRelacionados
        {
            public long IdDocumentoCabeceraRelacionado { get; set; }
            public string Secuencial { get; set; }
        }
        /// <summary>
        /// Option row for ListaTipoDocumentoModificaNc, holding a TipoDocumento key and its plain
        /// name.
        /// </summary>
        public class TipoDocumentoModificado
        {
            public long IdTipoDocumentoModificado { get; set; }
            public string Nombre { get; set; }
        }
        /// <summary>
        /// Used only by the two XML-reading methods, to record load and parse errors along with
        /// their stack traces.
        /// </summary>
        private Logger _logger = LogManager.GetLogger("AppDomainLog");
        /// <summary>
        /// One Context per ClassCombos instance, shared by every method below. Placeholder rows are
        /// added to local lists and never to this context, so they are not saved.
        /// </summary>
        private Context _context = new Context();
        /// <summary>
        /// Active banks with the placeholder "Bancos" at key 0; ID preselects the matching bank.
        /// </summary>
        public SelectList ListarComboBanco(long? ID = null)
        {
            // ToList runs the query here, so the placeholder added next goes into an in-memory
            // list and not into the database set.
            var beans = _context.Bancos.Where(x => x.Activo == true).ToList();
            beans.Add(new Banco
            {
                IdBanco = 0,
                Nombre = "Bancos"

            });
            // Projects into new Banco objects so the joined label does not overwrite Nombre on the
            // loaded entities. For example, Codigo "10" and Nombre "X" give "10 X". The
            // placeholder has no Codigo, and a null string joins as empty text, so its label reads
            // " Bancos" with a leading space.
            var beandos = beans.Select(c => new Banco()
            {
                IdBanco = c.IdBanco,
                Nombre = c.Codigo + " " + c.Nombre
            }).ToList();
            // Sorting by key puts key 0 ahead of any positive bank key. A null ID leaves no item
            // marked as selected.
            return new SelectList(beandos.OrderBy(c => c.IdBanco), "IdBanco", "Nombre", ID);
        }
        public SelectList ListarComboTipoDocumentoObjetoRetencion(long? ID = null)
        {
            // Reads the same SRI document types as ListarComboTipoDocumentoSRI but returns them in
            // the wrapper type, so the value field is named IdTipoDocumentoObjetoRetencion.
            var beans = _context.TipoDocumentos.Where(x => x.Activo == true && x.DocumentoSri == true).ToList();

            var beandos = new List<ListaIdTipoDocumentoObjetoRetencion>();
            var beantres1 = new ListaIdTipoDocumentoObjetoRetencion
            {
                IdTipoDocumentoObjetoRetencion = 0,
                Nombre = "Tipo Documento"
            };
            // The placeholder is added first here, but the OrderBy on the return line decides its
            // final place in either case.
            beandos.Add(beantres1);

            foreach (TipoDocumento bean in beans)
            {
                // The label joins Codigo and Nombre with one space. Unlike the Select-based
                // methods, the placeholder is not projected, so it keeps its plain text "Tipo
                // Documento".
                var beantres = new ListaIdTipoDocumentoObjetoRetencion
                {
                    IdTipoDocumentoObjetoRetencion = bean.IdTipoDocumento,
                    Nombre = bean.Codigo + " " + bean.Nombre,
                };
                beandos.Add(beantres);
            }

            return new SelectList(beandos.OrderBy(c => c.IdTipoDocumentoObjetoRetencion), "IdTipoDocumentoObjetoRetencion", "Nombre", ID);
        }
        /// <summary>
        /// Same active banks, labels and order as ListarComboBanco, wrapped in ListaBancoCliente;
        /// the placeholder label here is also " Bancos".
        /// </summary>
        public SelectList ListarComboBancoCliente(long? ID = null)
        {
            var beans = _context.Bancos.Where(x => x.Activo == true).ToList();
            beans.Add(new Banco
            {
                IdBanco = 0,
                Nombre = "Bancos"

            });
            var beandos = beans.Select(c => new ListaBancoCliente()
            {
                IdBancoCliente = c.IdBanco,
                NombredeBancodeCliente = c.Codigo + " " + c.Nombre
            }).ToList();
            return new SelectList(beandos.OrderBy(c => c.IdBancoCliente), "IdBancoCliente", "NombredeBancodeCliente", ID);
        }
        public SelectList ListarComboEmpresasxUsuario(long? ID = null, long? IdUsuario = null)
        {
            // Companies are reached through the user's active UsuariosxEmpresas links. A user with
            // two active links to one company gets that company twice, because nothing removes
            // repeats.
            var beans1 = _context.UsuariosxEmpresas.Where(x => x.Activo == true && x.IdUsuario == IdUsuario).ToList();
            var beans = new List<Empresa>();
            // RazonSocial is read through each link's Empresa navigation property; only the key
            // and the name reach the list.
            beans = beans1.Select(c => new Empresa()
            {
                IdEmpresa = c.IdEmpresa,
                RazonSocial = c.Empresa.RazonSocial
            }).ToList();

            // The placeholder is appended after the projection, so it keeps its plain text
            // "Empresas" and, with key 0, sorts first.
            beans.Add(new Empresa
            {
                IdEmpresa = 0,
                RazonSocial = "Empresas"
            });
            return new SelectList(beans.OrderBy(c => c.IdEmpresa), "IdEmpresa", "RazonSocial", ID);
        }
        public SelectList ListarComboEmpresa(long? ID = null)
        {
            // Every active company, with the label being RazonSocial alone; the placeholder
            // "Escoja Empresa" sits at key 0.
            var beans = _context.Empresas.Where(x => x.Activo == true).ToList();
            beans.Add(new Empresa
            {
                IdEmpresa = 0,
                RazonSocial = "Escoja Empresa"

            });
            var beandos = beans.Select(c => new Empresa()
            {
                IdEmpresa = c.IdEmpresa,
                RazonSocial = c.RazonSocial
            }).ToList();
            return new SelectList(beandos.OrderBy(c => c.IdEmpresa), "IdEmpresa", "RazonSocial", ID);
        }
        public SelectList ListarComboCuentaEmpresa(long? ID = null)
        {
            // Lists every active company bank account, not only those of one company, because no
            // company filter is applied.
            var beans = _context.CuentasBancariaEmpresas.Where(x => x.Activo == true).ToList();
            beans.Add(new CuentasBancariaEmpresa
            {
                IdCuentaBancariaEmpresa = 0,
                NumCuenta = "Cuenta Bancaria"
            });
            // The label is "BankName-NumCuenta". The ?. lets a row without a Banco pass with a
            // label starting with "-". The placeholder has no bank, so it shows as "-Cuenta
            // Bancaria".
            var beandos = beans.Select(c => new CuentasBancariaEmpresa()
            {
                IdCuentaBancariaEmpresa = c.IdCuentaBancariaEmpresa,
                NumCuenta = c.Banco?.Nombre + "-" + c.NumCuenta
            }).ToList();
            return new SelectList(beandos.OrderBy(c => c.IdCuentaBancariaEmpresa), "IdCuentaBancariaEmpresa", "NumCuenta", ID);
        }
        public SelectList ListarComboTipoArticulo(long? ID = null)
        {
            // Article types labelled with CodigoArticulo and Nombre; the placeholder label becomes
            // " Tipo Artículo".
            var beans = _context.TipoArticulos.Where(x => x.Activo == true).ToList();
            beans.Add(new TipoArticulo
            {
                IdTipoArticulo = 0,
                Nombre = "Tipo Artículo"

            });
            var beandos = beans.Select(c => new TipoArticulo()
            {
                IdTipoArticulo = c.IdTipoArticulo,
                Nombre = c.CodigoArticulo + " " + c.Nombre
            }).ToList();
            return new SelectList(beandos.OrderBy(c => c.IdTipoArticulo), "IdTipoArticulo", "Nombre", ID);
        }
        /// <summary>
        /// Active products of IdEmpresa, narrowed to one establishment when the user's company link
        /// names one.
        /// </summary>
        public SelectList ListarComboProducto(long IdEmpresa, long? ID = null, long? IdUsuario = null)
        {
            var beans = new List<Producto>();
            if (IdUsuario != null)
            {
                // The link is chosen by user alone, as whichever active row the query returns
                // first; only its IdEstablecimiento is used afterwards.
                var UsuarioxEmpresa = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo == true && c.IdUsuario == IdUsuario);
                // A user with no active link, or a link without an establishment, falls back to
                // all active products of the company. This is the same query used when IdUsuario
                // is null.
                if (UsuarioxEmpresa != null && UsuarioxEmpresa.IdEstablecimiento != null)
                {
                    beans = _context.Productos.Where(c => c.Activo == true && c.IdEmpresa == IdEmpresa && c.IdEstablecimiento == UsuarioxEmpresa.IdEstablecimiento).ToList();
                }
                else
                {
                    beans = _context.Productos.Where(c => c.Activo == true && c.IdEmpresa == IdEmpresa).ToList();
                }
            }
            else
            {
                beans = _context.Productos.Where(c => c.Activo == true && c.IdEmpresa == IdEmpresa).ToList();
            }
            beans.Add(new Producto
            {
                IdTipoArticulo = 0,
                Nombre = "Buscar producto"

            });
            // Each option is keyed by IdProducto and labelled "Codigo Nombre"; the list is then
            // sorted by IdProducto.
            var beandos = beans.Select(c => new Producto()
            {
                IdProducto = c.IdProducto,
                Nombre = c.Codigo + " " + c.Nombre
            }).ToList();
            return new SelectList(beandos.OrderBy(c => c.IdProducto), "IdProducto", "Nombre", ID);
        }
        public SelectList ListarComboTipoUnidadMedida(long? ID = null, long? IdEmpresa = null)
        {
            var beans = new List<UnidadMedida>();
            // With no company given, only shared units (IdEmpresa null) are listed. With a
            // company, shared units are listed together with that company's own units. For
            // example, IdEmpresa 5 returns units whose IdEmpresa is null or 5.
            if (IdEmpresa == null)
            {
                beans = _context.UnidadMedidas.Where(x => x.Activo == true && x.IdEmpresa == null).ToList();
            }
            else
            {
                beans = _context.UnidadMedidas.Where(x => x.Activo == true && (x.IdEmpresa == null || x.IdEmpresa == IdEmpresa)).ToList();
            }
            beans.Add(new UnidadMedida
            {
                IdUnidadMedida = 0,
                Nombre = "Unidad de medida"

            });
            var beandos = beans.Select(c => new UnidadMedida()
            {
                IdUnidadMedida = c.IdUnidadMedida,
                Nombre = c.Codigo + " " + c.Nombre
            }).ToList();
            return new SelectList(beandos.OrderBy(c => c.IdUnidadMedida), "IdUnidadMedida", "Nombre", ID);
        }
        public SelectList ListarComboProfesión(long? ID = null)
        {
            var beans = _context.ActividadEconomicas.Where(x => x.Activo == true).ToList();
            beans.Add(new ActividadEconomica
            {
                IdActividadEconomica = 0,
                Nombre = "Profesión"
            });
            // The label uses the numeric key instead of a code. A row with key 12 and Nombre "N"
            // reads "12 N", and the placeholder reads "0 Profesión".
            var beandos = beans.Select(c => new ActividadEconomica()
            {
                IdActividadEconomica = c.IdActividadEconomica,
                Nombre = c.IdActividadEconomica.ToString() + " " + c.Nombre
            }).ToList();
            return new SelectList(beandos.OrderBy(c => c.IdActividadEconomica), "IdActividadEconomica", "Nombre", ID);
        }
        public SelectList ListarComboContribuyenteRimpe(long? ID = null)
        {
            // Rimpe taxpayer types labelled "Codigo Descripcion"; the placeholder label gets a
            // leading space from its empty Codigo.
            var beans = _context.TipoContribuyenteRimpes.Where(x => x.Activo == true).ToList();
            beans.Add(new TipoContribuyenteRimpe
            {
                IdTipoContribuyenteRimpe = 0,
                Descripcion = "Contribuyente Rimpe"

            });
            var beandos = beans.Select(c => new TipoContribuyenteRimpe()
            {
                IdTipoContribuyenteRimpe = c.IdTipoContribuyenteRimpe,
                Descripcion = c.Codigo + " " + c.Descripcion
            }).ToList();
            return new SelectList(beandos.OrderBy(c => c.IdTipoContribuyenteRimpe), "IdTipoContribuyenteRimpe", "Descripcion", ID);
        }
        public SelectList ListarComboTipoExportador(long? ID = null)
        {
            // Active exporter types labelled "Codigo Nombre", with key 0 as the placeholder.
            var beans = _context.TipoExportadors.Where(x => x.Activo == true).ToList();
            beans.Add(new TipoExportador
            {
                IdTipoExportador = 0,
                Nombre = "Tipo Exportador"

            });
            var beandos = beans.Select(c => new TipoExportador()
            {
                IdTipoExportador = c.IdTipoExportador,
                Nombre = c.Codigo + " " + c.Nombre
            }).ToList();
            return new SelectList(beandos.OrderBy(c => c.IdTipoExportador), "IdTipoExportador", "Nombre", ID);
        }
        /// <summary>
        /// Produces the same rows, labels and order as ListarComboTipoExportador.
        /// </summary>
        public SelectList ListarComboTipoExportadorPro(long? ID = null)
        {
            var beans = _context.TipoExportadors.Where(x => x.Activo == true).ToList();
            beans.Add(new TipoExportador
            {
                IdTipoExportador = 0,
                Nombre = "Tipo Exportador"
            });
            var beandos = beans.Select(c => new TipoExportador()
            {
                IdTipoExportador = c.IdTipoExportador,
                Nombre = c.Codigo + " " + c.Nombre
            }).ToList();
            return new SelectList(beandos.OrderBy(c => c.IdTipoExportador), "IdTipoExportador", "Nombre", ID);
        }
        public SelectList ListarComboTipoRegimen(long? ID = null)
        {
            // Regimes with the joined label stored in Descripcion. ListarComboRegimen reads the
            // same table but puts the label in Codigo and uses another placeholder text.
            var beans = _context.Regimens.Where(x => x.Activo == true).ToList();
            beans.Add(new Regimen
            {
                IdRegimen = 0,
                Descripcion = "Tipo Regimen"

            });
            var beandos = beans.Select(c => new Regimen()
            {
                IdRegimen = c.IdRegimen,
                Descripcion = c.Codigo + " " + c.Descripcion
            }).ToList();
            return new SelectList(beandos.OrderBy(c => c.IdRegimen), "IdRegimen", "Descripcion", ID);
        }
        public SelectList ListarComboTipoEmision(long? ID = null)
        {
            // Emission types labelled by Tipo alone, so the placeholder keeps its text unchanged.
            var beans = _context.TipoEmisiones.Where(x => x.Activo == true).ToList();
            beans.Add(new TipoEmision
            {
                IdTipoEmision = 0,
                Tipo = "Tipo Emision"

            });
            var beandos = beans.Select(c => new TipoEmision()
            {
                IdTipoEmision = c.IdTipoEmision,
                Tipo = c.Tipo
            }).ToList();
            return new SelectList(beandos.OrderBy(c => c.IdTipoEmision), "IdTipoEmision", "Tipo", ID);
        }
        public SelectList ListarComboTipoPersona(long? ID = null)
        {
            // Person types labelled by Nombre alone.
            var beans = _context.TipoPersonas.Where(x => x.Activo == true).ToList();
            beans.Add(new TipoPersona
            {
                IdTipoPersona = 0,
                Nombre = "Tipo Persona"

            });
            var beandos = beans.Select(c => new TipoPersona()
            {
                IdTipoPersona = c.IdTipoPersona,
                Nombre = c.Nombre
            }).ToList();
            return new SelectList(beandos.OrderBy(c => c.IdTipoPersona), "IdTipoPersona", "Nombre", ID);
        }
        public SelectList ListarNumNotaDebito(List<string> nums, string cod)
        {
            // Reads the signed-in user through HttpContext.Current, so the method can only run
            // during an ASP.NET request. GetUserId<long> converts the identity's user id to long.
            var IdUsuario = System.Web.HttpContext.Current.User.Identity.GetUserId<long>();

            // The user's first active company link decides which company's debit notes are listed.
            var empresaxusuario = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo == true && c.IdUsuario == IdUsuario);

            var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo == true && c.IdEmpresa == empresaxusuario.IdEmpresa);
            // Keeps only active debit note headers of that company.
            var cabFC = _context.NotaDebitoCabeceras.Where(x => x.Activo == true && x.IdEmpresa == Empresa.IdEmpresa);

            // Null and empty sequences are skipped, and repeated sequence strings are kept as
            // repeats.
            var items = cabFC.Where(x => !string.IsNullOrEmpty(x.Secuencial)).Select(x => x.Secuencial);

            // Each sequence string serves as both the value and the label.
            var nuevos = items.Select(c => new { Name = c, Value = c }).ToList();

            // SelectList takes Name as the posted value and Value as the label. Here the label
            // carries the accented "código" while the value does not.
            nuevos.Add(new { Name = "Seleccione un codigo", Value = "Seleccione un código" });
            // Sorts in descending string order by label, with nothing preselected. When sequences
            // start with digits, the placeholder's letters compare higher, so it comes first and
            // the highest sequence follows it.
            return new SelectList(nuevos.OrderByDescending(x => x.Value), "Name", "Value");
        }
        public SelectList ListarComboTipoIdentificacion(long? ID = null)
        {
            // Identification types labelled by Descripcion alone.
            var beans = _context.TipoIdentificacions.Where(x => x.Activo == true).ToList();
            beans.Add(new TipoIdentificacion
            {
                IdTipoIdentificacion = 0,
                Descripcion = "Tipo de Identificación"

            });
            var beandos = beans.Select(c => new TipoIdentificacion()
            {
                IdTipoIdentificacion = c.IdTipoIdentificacion,
                Descripcion = c.Descripcion
            }).ToList();
            return new SelectList(beandos.OrderBy(c => c.IdTipoIdentificacion), "IdTipoIdentificacion", "Descripcion", ID);
        }
        public SelectList ListarComboTipoDocumentoSRI(long? ID = null, long? IdEmpresa = null)
        {
            // Active SRI document types labelled "Codigo Nombre".
            var beans = _context.TipoDocumentos.Where(x => x.Activo == true && x.DocumentoSri == true).ToList();
            beans.Add(new TipoDocumento
            {
                IdTipoDocumento = 0,
                Nombre = "Tipo Documento"

            });
            var beandos = beans.Select(c => new TipoDocumento()
            {
                IdTipoDocumento = c.IdTipoDocumento,
                Nombre = c.Codigo + " " + c.Nombre
            }).ToList();

            return new SelectList(beandos.OrderBy(c => c.IdTipoDocumento), "IdTipoDocumento", "Nombre", ID);
        }
        public SelectList ListarComboTipoDocumentoFacturaSRI(long? ID = null, long? IdEmpresa = null)
        {
            // Only rows named exactly "Factura" are matched, so the list holds the placeholder
            // plus any matching SRI types.
            var beans = _context.TipoDocumentos.Where(x => x.Activo == true && x.Nombre == "Factura" && x.DocumentoSri == true).ToList();
            beans.Add(new TipoDocumento
            {
                IdTipoDocumento = 0,
                Nombre = "Tipo Documento"

            });
            var beandos = beans.Select(c => new TipoDocumento()
            {
                IdTipoDocumento = c.IdTipoDocumento,
                Nombre = c.Codigo + " " + c.Nombre
            }).ToList();

            return new SelectList(beandos.OrderBy(c => c.IdTipoDocumento), "IdTipoDocumento", "Nombre", ID);
        }
        public SelectList ListarComboTipoDocumento(long? ID = null)
        {
            // SRI document types, plus any active type named exactly "Proforma" whether or not it
            // is an SRI type.
            var beans = _context.TipoDocumentos.Where(x => x.Activo == true && (x.DocumentoSri == true || x.Nombre == "Proforma")).ToList();
            beans.Add(new TipoDocumento
            {
                IdTipoDocumento = 0,
                Nombre = "Tipo Documento"

            });
            var beandos = beans.Select(c => new TipoDocumento()
            {
                IdTipoDocumento = c.IdTipoDocumento,
                Nombre = c.Codigo + " " + c.Nombre
            }).ToList();

            return new SelectList(beandos.OrderBy(c => c.IdTipoDocumento), "IdTipoDocumento", "Nombre", ID);
        }
        public SelectList ListarComboTipoDocumentoCodigo(long? ID = null)
        {
            var beans = _context.TipoDocumentos.Where(x => x.Activo == true && x.DocumentoSri == true && x.Codigo != null && x.Codigo != "").ToList();
            beans.Add(new TipoDocumento
            {
                IdTipoDocumento = 0,
                Nombre = "Todos"

            });
            // The label is Nombre alone, so the code that qualified the row is not shown.
            var beandos = beans.Select(c => new TipoDocumento()
            {
                IdTipoDocumento = c.IdTipoDocumento,
                Nombre = c.Nombre
            }).ToList();

            return new SelectList(beandos.OrderBy(c => c.IdTipoDocumento), "IdTipoDocumento", "Nombre", ID);
        }
        public SelectList ListarComboSustento(long? ID = null)
        {
            // No placeholder is added: the list holds only tax support rows that have a code. If
            // ID matches none of them, nothing is preselected.
            var bean = _context.SustentoTributarios.Where(c => c.Activo == true && c.CodigoSustentoTributario != null && c.CodigoSustentoTributario != "").ToList();
            var beandos = bean.Select(c => new SustentoTributario()
            {
                IdSustentoTributario = c.IdSustentoTributario,
                NombreSustentoTributario = c.NombreSustentoTributario
            }).ToList();
            return new SelectList(beandos.OrderBy(c => c.IdSustentoTributario), "IdSustentoTributario", "NombreSustentoTributario", ID);
        }
        public SelectList ListarComboGastosPersonalesCodigo(long? ID = null)
        {
            var beans = _context.GastosPersonales.Where(x => x.Activo == true && x.CodigoGastosPersonales != null && x.CodigoGastosPersonales != "").ToList();
            beans.Add(new GastosPersonales
            {
                IdGastosPersonales = 0,
                NombreGastosPersonales = "Todos"

            });
            var beandos = beans.Select(c => new GastosPersonales()
            {
                IdGastosPersonales = c.IdGastosPersonales,
                NombreGastosPersonales = c.NombreGastosPersonales
            }).ToList();

            return new SelectList(beandos.OrderBy(c => c.IdGastosPersonales), "IdGastosPersonales", "NombreGastosPersonales", ID);
        }
        public SelectList ListarComboEstablecimiento(long? ID = null, long? IdEmpresa = null)
        {
            // Establishments of one company, labelled by Codigo.
            var beans = _context.Establecimientos.Where(x => x.Activo == true && x.IdEmpresa == IdEmpresa).ToList();
            beans.Add(new Establecimiento
            {
                IdEstablecimiento = 0,
                Codigo = "Escoja Establecimiento"
            });
            var beandos = beans.Select(c => new Establecimiento()
            {
                IdEstablecimiento = c.IdEstablecimiento,
                Codigo = c.Codigo
            }).ToList();
            return new SelectList(beandos.OrderBy(c => c.IdEstablecimiento), "IdEstablecimiento", "Codigo", ID);
        }
        /// <summary>
        /// ID is the third parameter here, after the establishment and the company.
        /// </summary>
        public SelectList ListarComboEstablecimientoxEmpresa(long? Establecimiento = null, long? IdEmpresa = null, long? ID = null)
        {
            var beans = new List<Establecimiento>();
            // A null or zero establishment both mean that every establishment of the company is
            // offered.
            if (Establecimiento != null && Establecimiento != 0)
            {
                var IdEstablecimiento = Establecimiento.GetValueOrDefault();
                // Lists only the given establishment and adds no placeholder, so the dropdown
                // offers that single choice.
                beans = _context.Establecimientos.Where(c => c.Activo == true && c.IdEmpresa == IdEmpresa && c.IdEstablecimiento == IdEstablecimiento).OrderByDescending(c => c.Codigo).ToList();
            }
            else
            {
                beans = _context.Establecimientos.Where(c => c.Activo == true && c.IdEmpresa == IdEmpresa).OrderByDescending(c => c.Codigo).ToList();
                // The label starts with "000" so that sorting by Codigo puts it ahead of codes
                // such as "001".
                beans.Add(new Establecimiento
                {
                    IdEstablecimiento = 0,
                    Codigo = "000 Escoja Establecimiento"
                });
            }
            // The OrderByDescending used in the queries has no effect on the result, because the
            // list is re-sorted ascending by Codigo here and again on return.
            var beansdos = beans.OrderBy(c => c.Codigo).ToList();
            var beandos = beansdos.Select(c => new Establecimiento()
            {
                IdEstablecimiento = c.IdEstablecimiento,
                Codigo = c.Codigo
            }).ToList();
            return new SelectList(beandos.OrderBy(c => c.Codigo), "IdEstablecimiento", "Codigo", ID);
        }
        public SelectList ListarComboEstablecimientoxEmpresaRegistroUsuario(long? ID = null, long?IdEmpresa = null)
        {
            // Same rows as the all-establishments branch of ListarComboEstablecimientoxEmpresa.
            // Here key 0 means "all establishments", and its "000" prefix sorts it first by
            // Codigo.
            var beans = _context.Establecimientos.Where(c => c.Activo == true && c.IdEmpresa == IdEmpresa).OrderByDescending(c => c.Codigo).ToList();
            beans.Add(new Establecimiento
            {
                IdEstablecimiento = 0,
                Codigo = "000 Todos los establecimientos"
            });
            var beansdos = beans.OrderBy(c => c.Codigo).ToList();
            var beandos = beansdos.Select(c => new Establecimiento()
            {
                IdEstablecimiento = c.IdEstablecimiento,
                Codigo = c.Codigo
            }).ToList();
            return new SelectList(beandos.OrderBy(c => c.Codigo), "IdEstablecimiento", "Codigo", ID);
        }
        public SelectList ListarComboPuntoVentaxEmpresa(long? ID = null, long? IdEstablecimiento = null)
        {
            // Points of sale of one establishment. The final sort is by key, so the descending
            // Codigo order from the query does not survive.
            var beans = _context.PuntoVentas.Where(c => c.Activo == true && c.IdEstablecimiento == IdEstablecimiento).OrderByDescending(c => c.Codigo).ToList();
            beans.Add(new PuntoVenta
            {
                IdPuntoVenta = 0,
                Codigo = "Escoja Punto de Venta"
            });
            var beandos = beans.Select(c => new PuntoVenta()
            {
                IdPuntoVenta = c.IdPuntoVenta,
                Codigo = c.Codigo
            }).ToList();
            return new SelectList(beandos.OrderBy(c => c.IdPuntoVenta), "IdPuntoVenta", "Codigo", ID);
        }
        public SelectList ListarComboMes(long? ID = null)
        {
            var items = new List<ItemMes>();
            // Generates months 1 to 12. D2 pads to two digits, so 3 becomes "03" and 12 stays
            // "12".
            for (int i = 1; i < 13; i++)
            {
                ItemMes it = new ItemMes();
                var numB = i.ToString("D2");
                it.NumMes = i;
                it.Codigo = numB;
                items.Add(it);
            }
            return new SelectList(items.OrderBy(c => c.NumMes), "NumMes", "Codigo", ID);
        }
        public SelectList ListarComboAnio(long? ID = null)
        {
            var items = new List<itemNumAnio>();
            // Runs from the loop's start year up to and including the current year on the server's
            // local clock, since the bound is Year + 1. No placeholder is added.
            for (int i = 2020; i < DateTime.Now.Year + 1; i++)
            {
                itemNumAnio it = new itemNumAnio();
                it.NumAnio = i;
                it.Codigo = i.ToString();
                items.Add(it);
            }
            return new SelectList(items.OrderBy(c => c.NumAnio), "NumAnio", "Codigo", ID);
        }
        public SelectList ListarComboEstablecimientoDestino(long? ID = null, long? IdEmpresa = null)
        {
            var items = new List<ItemEstablecimientoDestino>();
            // Active establishments of the company, offered as transfer destinations.
            var bean1 = _context.Establecimientos.Where(c => c.Activo == true && c.IdEmpresa == IdEmpresa).ToList();
            foreach (Establecimiento bean in bean1)
            {
                ItemEstablecimientoDestino it = new ItemEstablecimientoDestino();
                it.IdEstablecimientoDestino = bean.IdEstablecimiento;
                it.Codigo = bean.Codigo;
                bean.Direccion = bean.Direccion;
                items.Add(it);
            }
            items.Add(new ItemEstablecimientoDestino
            {
                IdEstablecimientoDestino = 0,
                Codigo = "Escoja Establecimiento Destino"
            });
            // Copies only the key and Codigo into the list, so no address reaches the options.
            var beandos = items.Select(c => new ItemEstablecimientoDestino()
            {
                IdEstablecimientoDestino = c.IdEstablecimientoDestino,
                Codigo = c.Codigo

            }).ToList();

            return new SelectList(beandos.OrderBy(c => c.IdEstablecimientoDestino), "IdEstablecimientoDestino", "Codigo", ID);
        }
        public SelectList ListarComboPuntoVenta(long? ID = null, long? IdEmpresa = null)
        {
            long IdEstablecimiento = 0;
            // A null or non-positive IdEmpresa skips the lookup, because the lifted comparison of
            // a null long? with 0 is false.
            if (IdEmpresa > 0)
            {
                // Whichever active point of sale the query returns first decides the
                // establishment, since no ordering is given.
                var bean = _context.PuntoVentas.FirstOrDefault(c => c.Activo == true && c.IdEmpresa == IdEmpresa);
                IdEstablecimiento = bean?.IdEstablecimiento ?? 0;
            }
            // This company-wide list is kept only when IdEstablecimiento stayed 0; otherwise it is
            // replaced by the next query.
            var beans = _context.PuntoVentas.Where(c => c.Activo == true && c.IdEmpresa == IdEmpresa).ToList();
            if (IdEstablecimiento > 0)
            {
                // Narrows to the points of sale of the establishment found above, still within the
                // same company.
                beans = _context.PuntoVentas.Where(c => c.Activo == true && c.IdEstablecimiento == IdEstablecimiento && c.IdEmpresa == IdEmpresa).ToList();
            }
            beans.Add(new PuntoVenta
            {
                IdPuntoVenta = 0,
                Codigo = "Escoja Punto de Venta"
            });
            var beandos = beans.Select(c => new PuntoVenta()
            {
                IdPuntoVenta = c.IdPuntoVenta,
                Codigo = c.Codigo
            }).ToList();
            return new SelectList(beandos.OrderBy(c => c.IdPuntoVenta), "IdPuntoVenta", "Codigo", ID);
        }
        public SelectList ListarComboFormaPago(long? ID = null)
        {
            var beans = _context.FormaPagos.Where(x => x.Activo == true).ToList();
            beans.Add(new FormaPago
            {
                IdFormaPago = 0,
                Nombre = "Seleccione una Forma de Pago"
            });
            // The placeholder sets Nombre, but the label is built into Codigo, so it reads "
            // Seleccione una Forma de Pago".
            var beandos = beans.Select(c => new FormaPago()
            {
                IdFormaPago = c.IdFormaPago,
                Codigo = c.Codigo + " " + c.Nombre
            }).ToList();
            return new SelectList(beandos.OrderBy(c => c.IdFormaPago), "IdFormaPago", "Codigo", ID);
        }
        public SelectList ListarComboProveedoresFactura(long? ID = null, long? IdEmpresa = null)
        {
            // Every active person of the company, with no client or supplier flag checked. Labels
            // read "Ruc RazonSocial", and the placeholder becomes "Seleccione una persona " with a
            // trailing space.
            var beans = _context.Personas.Where(x => x.Activo == true && x.IdEmpresa == IdEmpresa).ToList();
            beans.Add(new Persona
            {
                IdPersona = 0,
                Ruc = "Seleccione una persona"
            });
            var beandos = beans.Select(c => new Persona()
            {
                IdPersona = c.IdPersona,
                Ruc = c.Ruc + " " + c.RazonSocial
            }).ToList();
            return new SelectList(beandos.OrderBy(c => c.IdPersona), "IdPersona", "Ruc", ID);
        }
        public SelectList ListarComboPersonasProveedores(long? ID = null, long? IdEmpresa = null)
        {
            // Like ListarComboProveedoresFactura, but only persons flagged EsProveedor.
            var beans = _context.Personas.Where(x => x.Activo == true && x.EsProveedor == true && x.IdEmpresa == IdEmpresa).ToList();
            beans.Add(new Persona
            {
                IdPersona = 0,
                Ruc = "Seleccione una persona"
            });
            var beandos = beans.Select(c => new Persona()
            {
                IdPersona = c.IdPersona,
                Ruc = c.Ruc + " " + c.RazonSocial
            }).ToList();
            return new SelectList(beandos.OrderBy(c => c.IdPersona), "IdPersona", "Ruc", ID);
        }
        public SelectList ListarComboPersonasClientes(long? ID = null, long? IdEmpresa = null)
        {
            // Like ListarComboProveedoresFactura, but only persons flagged EsCliente.
            var beans = _context.Personas.Where(x => x.Activo == true && x.EsCliente == true && x.IdEmpresa == IdEmpresa).ToList();
            beans.Add(new Persona
            {
                IdPersona = 0,
                Ruc = "Seleccione una persona"
            });
            var beandos = beans.Select(c => new Persona()
            {
                IdPersona = c.IdPersona,
                Ruc = c.Ruc + " " + c.RazonSocial
            }).ToList();
            return new SelectList(beandos.OrderBy(c => c.IdPersona), "IdPersona", "Ruc", ID);
        }
        public SelectList ListarComboProveedoresLiquidaciones(long? ID = null, long? IdEmpresa = null)
        {
            // Same rows and labels as ListarComboProveedoresFactura, with a supplier-worded
            // placeholder.
            var beans = _context.Personas.Where(x => x.Activo == true && x.IdEmpresa == IdEmpresa).ToList();
            beans.Add(new Persona
            {
                IdPersona = 0,
                Ruc = "Seleccione un proveedor"
            });
            var beandos = beans.Select(c => new Persona()
            {
                IdPersona = c.IdPersona,
                Ruc = c.Ruc + " " + c.RazonSocial
            }).ToList();
            return new SelectList(beandos.OrderBy(c => c.IdPersona), "IdPersona", "Ruc", ID);
        }
        public SelectList ListarNumProf(List<string> nums, string cod)
        {
            // Same steps as ListarNumNotaDebito, applied to proforma headers; the placeholder's
            // value and label are identical here.
            var IdUsuario = System.Web.HttpContext.Current.User.Identity.GetUserId<long>();

            var empresaxusuario = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo == true && c.IdUsuario == IdUsuario);

            var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo == true && c.IdEmpresa == empresaxusuario.IdEmpresa);
            var cabFC = _context.ProformaCabeceras.Where(x => x.Activo == true && x.IdEmpresa == Empresa.IdEmpresa);

            var items = cabFC.Where(x => !string.IsNullOrEmpty(x.Secuencial)).Select(x => x.Secuencial);

            var nuevos = items.Select(c => new { Name = c, Value = c }).ToList();

            nuevos.Add(new { Name = "Seleccione un codigo", Value = "Seleccione un codigo" });
            return new SelectList(nuevos.OrderByDescending(x => x.Value), "Name", "Value");
        }
        //Numero Documento
        public SelectList ListarNumDoc(List<string> nums, string cod)
        {
            // Same steps as ListarNumNotaDebito, over DocumentoCabecera rows issued by the user's
            // company.
            var IdUsuario = System.Web.HttpContext.Current.User.Identity.GetUserId<long>();

            var empresaxusuario = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo == true && c.IdUsuario == IdUsuario);

            var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo == true && c.IdEmpresa == empresaxusuario.IdEmpresa);
            var cabFC = _context.DocumentoCabecera.Where(x => x.Activo == true && x.IdEmpresa == Empresa.IdEmpresa);

            var items = cabFC.Where(x => !string.IsNullOrEmpty(x.Secuencial)).Select(x => x.Secuencial);
            var nuevos = items.Select(c => new { Name = c, Value = c }).ToList();
            nuevos.Add(new { Name = "Seleccione un codigo", Value = "Seleccione un codigo" });
            return new SelectList(nuevos.OrderByDescending(x => x.Value), "Name", "Value");
        }
        //Numero Documento Reembolso
        public SelectList ListarNumDocReembolso(List<string> nums, string cod)
        {
            // Same steps as ListarNumNotaDebito, over reimbursement invoice headers of the user's
            // company.
            var IdUsuario = System.Web.HttpContext.Current.User.Identity.GetUserId<long>();

            var empresaxusuario = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo == true && c.IdUsuario == IdUsuario);

            var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo == true && c.IdEmpresa == empresaxusuario.IdEmpresa);
            var cabFC = _context.DocumentoFacturaReembolsoCabeceras.Where(x => x.Activo == true && x.IdEmpresa == Empresa.IdEmpresa);

            var items = cabFC.Where(x => !string.IsNullOrEmpty(x.Secuencial)).Select(x => x.Secuencial);

            var nuevos = items.Select(c => new { Name = c, Value = c }).ToList();

            nuevos.Add(new { Name = "Seleccione un codigo", Value = "Seleccione un codigo" });
            return new SelectList(nuevos.OrderByDescending(x => x.Value), "Name", "Value");
        }
        public SelectList ListarNumNotaCredito(List<string> nums, string cod)
        {
            // Same steps as ListarNumNotaDebito, over credit note headers of the user's company.
            var IdUsuario = System.Web.HttpContext.Current.User.Identity.GetUserId<long>();

            var empresaxusuario = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo == true && c.IdUsuario == IdUsuario);

            var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo == true && c.IdEmpresa == empresaxusuario.IdEmpresa);
            var cabFC = _context.NotaCreditoCabeceras.Where(x => x.Activo == true && x.IdEmpresa == Empresa.IdEmpresa);

            var items = cabFC.Where(x => !string.IsNullOrEmpty(x.Secuencial)).Select(x => x.Secuencial);

            var nuevos = items.Select(c => new { Name = c, Value = c }).ToList();

            nuevos.Add(new { Name = "Seleccione un codigo", Value = "Seleccione un codigo" });
            return new SelectList(nuevos.OrderByDescending(x => x.Value), "Name", "Value");
        }
        public SelectList ListarNumDocRetenciones(List<string> nums, string cod)
        {
            // Same steps as ListarNumNotaDebito, over retention headers of the user's company.
            var IdUsuario = System.Web.HttpContext.Current.User.Identity.GetUserId<long>();

            var empresaxusuario = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo == true && c.IdUsuario == IdUsuario);

            var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo == true && c.IdEmpresa == empresaxusuario.IdEmpresa);
            var cabFC = _context.DocumentoCabeceraRetenciones.Where(x => x.Activo == true && x.IdEmpresa == Empresa.IdEmpresa);

            var items = cabFC.Where(x => !string.IsNullOrEmpty(x.Secuencial)).Select(x => x.Secuencial);

            var nuevos = items.Select(c => new { Name = c, Value = c }).ToList();

            nuevos.Add(new { Name = "Seleccione un codigo", Value = "Seleccione un codigo" });
            return new SelectList(nuevos.OrderByDescending(x => x.Value), "Name", "Value");
        }
        public SelectList ListarNumDocLiquidaciones(List<string> nums, string cod)
        {
            // Same steps as ListarNumNotaDebito, over liquidation headers; as there, the
            // placeholder label is accented and its value is not.
            var IdUsuario = System.Web.HttpContext.Current.User.Identity.GetUserId<long>();

            var empresaxusuario = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo == true && c.IdUsuario == IdUsuario);

            var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo == true && c.IdEmpresa == empresaxusuario.IdEmpresa);
            var cabFC = _context.DocumentoCabeceraLiquidaciones.Where(x => x.Activo == true && x.IdEmpresa == Empresa.IdEmpresa);

            var items = cabFC.Where(x => !string.IsNullOrEmpty(x.Secuencial)).Select(x => x.Secuencial);

            var nuevos = items.Select(c => new { Name = c, Value = c }).ToList();

            nuevos.Add(new { Name = "Seleccione un codigo", Value = "Seleccione un código" });
            return new SelectList(nuevos.OrderByDescending(x => x.Value), "Name", "Value");
        }
        public SelectList ListarNumDocOrden(List<string> nums, string cod)
        {
            var IdUsuario = System.Web.HttpContext.Current.User.Identity.GetUserId<long>();

            var empresaxusuario = _context.UsuariosxEmpresas.FirstOrDefault(c => c.Activo == true && c.IdUsuario == IdUsuario);

            var Empresa = _context.Empresas.FirstOrDefault(c => c.Activo == true && c.IdEmpresa == empresaxusuario.IdEmpresa);
            // Unlike ListarNumDoc, this matches documents whose receiving company is the user's
            // company and that are flagged EsOrdenFacturacionCargada, not documents the company
            // issued.
            var cabFC = _context.DocumentoCabecera.Where(x => x.Activo == true && x.EsOrdenFacturacionCargada == true && x.IdEmpresaReceptora == Empresa.IdEmpresa);

            var items = cabFC.Where(x => !string.IsNullOrEmpty(x.Secuencial)).Select(x => x.Secuencial);

            var nuevos = items.Select(c => new { Name = c, Value = c }).ToList();

            nuevos.Add(new { Name = "Seleccione un codigo", Value = "Seleccione un codigo" });
            return new SelectList(nuevos.OrderByDescending(x => x.Value), "Name", "Value");
        }
        public SelectList ListarComboCodDoc(long? ID = null, long? IdEmpresa = null)
        {
            // Produces the same persons, labels and placeholder as ListarComboProveedoresFactura.
            var beans = _context.Personas.Where(x => x.Activo == true && x.IdEmpresa == IdEmpresa).ToList();
            beans.Add(new Persona
            {
                IdPersona = 0,
                Ruc = "Seleccione una persona"
            });
            var beandos = beans.Select(c => new Persona()
            {
                IdPersona = c.IdPersona,
                Ruc = c.Ruc + " " + c.RazonSocial
            }).ToList();
            return new SelectList(beandos.OrderBy(c => c.IdPersona), "IdPersona", "Ruc", ID);
        }
        public SelectList ListarComboPersonaEmpresa(long? ID = null, long IdEmpresa = 0)
        {
            // IdEmpresa is non-nullable with a default of 0, so calling without it matches persons
            // whose IdEmpresa equals 0.
            var beans = _context.Personas.Where(x => x.Activo == true && x.IdEmpresa == IdEmpresa).ToList();
            var beandos = new List<Persona>();
            beandos.Add(new Persona
            {
                IdPersona = 0,
                NombreComercial = "Seleccione una Persona"
            });
            foreach (Persona bean in beans)
            {
                // The "Ruc RazonSocial" label is written into NombreComercial, which is the text
                // field passed to the SelectList.
                var beantres = new Persona
                {
                    IdPersona = bean.IdPersona,
                    NombreComercial = bean.Ruc + " " + bean.RazonSocial,
                };
                beandos.Add(beantres);
            }
            return new SelectList(beandos.OrderBy(c => c.IdPersona), "IdPersona", "NombreComercial", ID);
        }
        public SelectList ListarComboTransportista(long? ID = null, long IdEmpresa = 0)
        {
            // Carriers of one company, labelled "Identificacion RazonSocial". The placeholder is
            // built directly, so it keeps its text without spaces added.
            var beans = _context.Transportistas.Where(x => x.Activo == true && x.IdEmpresa == IdEmpresa).ToList();
            var beandos = new List<Transportista>();
            beandos.Add(new Transportista
            {
                IdTransportista = 0,
                RazonSocial = "Seleccione un Transportista"
            });
            foreach (Transportista bean in beans)
            {
                var beantres = new Transportista
                {
                    IdTransportista = bean.IdTransportista,
                    RazonSocial = bean.Identificacion + " " + bean.RazonSocial,
                };
                beandos.Add(beantres);
            }
            return new SelectList(beandos.OrderBy(c => c.IdTransportista), "IdTransportista", "RazonSocial", ID);
        }
        public SelectList ListarComboRegimen(long? ID = null)
        {
            var beans = _context.Regimens.Where(x => x.Activo == true).ToList();
            beans.Add(new Regimen
            {
                IdRegimen = 0,
                Descripcion = "Seleccione un Regimen"
            });
            // The joined label goes into Codigo. The placeholder's text sits in Descripcion and it
            // has no Codigo, so it reads " Seleccione un Regimen".
            var beandos = beans.Select(c => new Regimen()
            {
                IdRegimen = c.IdRegimen,
                Codigo = c.Codigo + " " + c.Descripcion
            }).ToList();
            return new SelectList(beandos.OrderBy(c => c.IdRegimen), "IdRegimen", "Codigo", ID);
        }
        public SelectList ListarComboImpuesto(long? ID = null, bool RimpePopular = false)
        {
            // Key 1 is always excluded, and RimpePopular additionally removes key 6 after loading.
            var beans = _context.Impuestos.Where(c => c.Activo == true && c.IdImpuesto != 1).ToList();
            if (RimpePopular == true)
            {
                beans = beans.Where(r => !(r.IdImpuesto == 6)).ToList();
            }
            beans.Add(new Impuesto
            {
                IdImpuesto = 0,
                Codigo = "Seleccione impuesto"
            });
            // The placeholder text is in Codigo and it has no Nombre, so its label is "Seleccione
            // impuesto " with a trailing space.
            var beandos = beans.Select(c => new Impuesto()
            {
                IdImpuesto = c.IdImpuesto,
                Codigo = c.Codigo + " " + c.Nombre
            }).ToList();
            return new SelectList(beandos.OrderBy(c => c.IdImpuesto), "IdImpuesto", "Codigo", ID);
        }
        public SelectList ListarComboTipoPlan(long? ID = null)
        {
            // Active plan types labelled "Codigo Nombre".
            var beans = _context.TipoPlanes.Where(x => x.Activo == true).ToList();
            beans.Add(new TipoPlanes
            {
                IdTipoPlan = 0,
                Nombre = "Seleccione el Plan"
            });
            var beandos = beans.Select(c => new TipoPlanes()
            {
                IdTipoPlan = c.IdTipoPlan,
                Nombre = c.Codigo + " " + c.Nombre
            }).ToList();
            return new SelectList(beandos.OrderBy(c => c.IdTipoPlan), "IdTipoPlan", "Nombre", ID);
        }
        public SelectList ListarComboNumDecimales(long? ID = null)
        {
            List<ListaNumDecimales> item = new List<ListaNumDecimales>();
            var predefinido = new ListaNumDecimales();
            // The default of 2 is added before the file is read, so the list has an entry even
            // when the file is missing or unreadable. If the file also lists 2, it appears twice.
            predefinido.NumDecimales = 2;
            predefinido.codNumDecimales = "2";
            item.Add(predefinido);
            try
            {
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                // MapPath resolves the app-relative path on the server and needs a running
                // request.
                doc.Load(System.Web.HttpContext.Current.Server.MapPath("~/FilesUtils/ListaDecimales.xml"));
                foreach (System.Xml.XmlNode node in doc.DocumentElement.ChildNodes)
                {
                    var numero = new ListaNumDecimales();
                    // Each child node must carry a NumDecimales attribute that parses as an int. A
                    // missing attribute or a bad number throws, which stops the loop; nodes read
                    // before it stay in the list and the error is logged.
                    numero.NumDecimales = int.Parse(node.Attributes["NumDecimales"].Value);
                    numero.codNumDecimales = node.Attributes["NumDecimales"].Value;
                    item.Add(numero);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Combos:: Decimales:" + ex.Message + " ST: " + ex.StackTrace);
            }
            // Sorted by the int value, so "10" comes after "9".
            return new SelectList(item.OrderBy(c => c.NumDecimales), "NumDecimales", "codNumDecimales", ID);
        }
        public SelectList ListarResoluciones(string ID = null)
        {
            List<ListaResoluciones> item = new List<ListaResoluciones>();
            var predefinido = new ListaResoluciones();
            // The placeholder uses "0" as its posted value and a prompt as its text.
            predefinido.NumerodeResolucion = "0";
            predefinido.codResolucion = "Seleccione Resolucion";
            item.Add(predefinido);
            try
            {
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.Load(System.Web.HttpContext.Current.Server.MapPath("~/FilesUtils/NumeroResolucion.xml"));
                foreach (System.Xml.XmlNode node in doc.DocumentElement.ChildNodes)
                {
                    var resolucion = new ListaResoluciones();
                    // Reads the "codigo" attribute of each child node. A node without it throws,
                    // which ends the loop with the earlier codes kept and the error logged.
                    resolucion.NumerodeResolucion = node.Attributes["codigo"].Value;
                    resolucion.codResolucion = node.Attributes["codigo"].Value;
                    item.Add(resolucion);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Combos:: Resoluciones:" + ex.Message + " ST: " + ex.StackTrace);
            }
            // Sorts by string, so "10" sorts before "9", and "0" stays ahead of codes that begin
            // with a higher digit.
            return new SelectList(item.OrderBy(c => c.NumerodeResolucion), "NumerodeResolucion", "codResolucion", ID);
        }
        public SelectList ListarDocumentosRelacionados(long IdEmpresa, long? ID = null)
        {
            var documentos = new List<ListaDocumentosRelacionados>();
            // Authorized active documents of the company, labelled by their sequence and keyed by
            // IdDocumentoCabecera.
            var beans = _context.DocumentoCabecera.Where(c => c.Activo == true && c.DocAutorizado == true && c.IdEmpresa == IdEmpresa).ToList();
            documentos.Add(new ListaDocumentosRelacionados()
            {
                IdDocumentoCabeceraRelacionado = 0,
                Secuencial = "Seleccione una Factura"
            });
            foreach (DocumentoCabecera bean in beans)
            {
                var doc = new ListaDocumentosRelacionados();
                doc.IdDocumentoCabeceraRelacionado = bean.IdDocumentoCabecera;
                doc.Secuencial = bean.Secuencial;
                documentos.Add(doc);
            }
            return new SelectList(documentos.OrderBy(c => c.IdDocumentoCabeceraRelacionado), "IdDocumentoCabeceraRelacionado", "Secuencial", ID);
        }
        public SelectList ListarDocumentosRelacionadosTodasFacturas(long IdEmpresa, long? ID = null)
        {
            var documentos = new List<ListaDocumentosRelacionados>();
            // Includes the company's own documents that are not loaded orders (flag null or
            // false), plus authorized documents the company received as loaded billing orders.
            var beans = _context.DocumentoCabecera.Where(c => c.Activo == true && c.DocAutorizado == true && ((c.IdEmpresa == IdEmpresa && (c.EsOrdenFacturacionCargada == null || c.EsOrdenFacturacionCargada == false)) || (c.IdEmpresaReceptora == IdEmpresa && c.EsOrdenFacturacionCargada == true))).ToList();
            documentos.Add(new ListaDocumentosRelacionados()
            {
                IdDocumentoCabeceraRelacionado = 0,
                Secuencial = "Seleccione una Factura"
            });
            foreach (DocumentoCabecera bean in beans)
            {
                var doc = new ListaDocumentosRelacionados();
                doc.IdDocumentoCabeceraRelacionado = bean.IdDocumentoCabecera;
                doc.Secuencial = bean.Secuencial;
                documentos.Add(doc);
            }
            return new SelectList(documentos.OrderBy(c => c.IdDocumentoCabeceraRelacionado), "IdDocumentoCabeceraRelacionado", "Secuencial", ID);
        }
        public SelectList ListarDocumentosSinAplicarNC(long IdEmpresa, long IdTipoDocumento, long? ID = null)
        {
            var documentos = new List<ListaDocumentosRelacionados>();

            documentos.Add(new ListaDocumentosRelacionados()
            {
                IdDocumentoCabeceraRelacionado = 0,
                Secuencial = "Seleccione el documento"
            });
            // A type of 0 returns just the prompt without touching the database.
            if (IdTipoDocumento == 0)
            {
                return new SelectList(documentos.OrderBy(c => c.IdDocumentoCabeceraRelacionado), "IdDocumentoCabeceraRelacionado", "Secuencial", ID);
            }

            var tipoDocumento = _context.TipoDocumentos.FirstOrDefault(c => c.Activo == true && c.DocumentoSri == true && c.IdTipoDocumento == IdTipoDocumento);
            // DocAnulado != true also keeps notes whose flag is null. These notes of the chosen
            // type are compared below against liquidation sequences.
            var NC = _context.NotaCreditoCabeceras.Where(c => c.Activo == true && c.DocAnulado != true && c.IdTipoDocumentoModificado == tipoDocumento.IdTipoDocumento && c.IdEmpresa == IdEmpresa).ToList();

            // Type 2 draws from DocumentoCabecera. In this branch each authorized document of the
            // company is listed, and the notes loaded above are not consulted.
            if (IdTipoDocumento == 2)
            {
                var beans = _context.DocumentoCabecera.Where(c => c.Activo == true && c.DocAutorizado == true && c.IdEmpresa == IdEmpresa).ToList();
                foreach (DocumentoCabecera bean in beans)
                {
                    var existe = false;
                    if (existe == false)
                    {
                        var doc = new ListaDocumentosRelacionados();
                        doc.IdDocumentoCabeceraRelacionado = bean.IdDocumentoCabecera;
                        doc.Secuencial = bean.Secuencial;
                        documentos.Add(doc);
                    }
                }
            }
            else
            {
                // Other types draw from liquidations. A liquidation is left out when any loaded
                // note's NumDocModificado equals its Secuencial; for example, a note naming
                // sequence S removes the liquidation whose Secuencial is S.
                var beans = _context.DocumentoCabeceraLiquidaciones.Where(c => c.Activo == true && c.DocAutorizado == true && c.IdEmpresa == IdEmpresa).ToList();
                foreach (DocumentoCabeceraLiquidacion bean in beans)
                {
                    var existe = false;
                    foreach (var nc in NC)
                    {
                        if (bean.Secuencial == nc.NumDocModificado)
                        {
                            existe = true;
                        }
                    }
                    if (existe == false)
                    {
                        var doc = new ListaDocumentosRelacionados();
                        // Keys here come from the liquidation table, so the same list field holds
                        // keys of different tables depending on IdTipoDocumento.
                        doc.IdDocumentoCabeceraRelacionado = bean.IdDocumentoCabeceraLiquidacion;
                        doc.Secuencial = bean.Secuencial;
                        documentos.Add(doc);
                    }
                }
            }

            return new SelectList(documentos.OrderBy(c => c.IdDocumentoCabeceraRelacionado), "IdDocumentoCabeceraRelacionado", "Secuencial", ID);
        }
        public SelectList ListaTipoDocumentoModificaNc(long IdEmpresa, long? ID = null)
        {

            var documentos = new List<TipoDocumentoModificado>();
            // Names must match exactly, including the accent and casing of the liquidation type
            // name, or that type is missing from the list.
            var beans = _context.TipoDocumentos.Where(c => c.Activo == true && c.DocumentoSri == true && (c.Nombre == "Factura" || c.Nombre == "Liquidación de compra de bienes o servicios")).ToList();
            documentos.Add(new TipoDocumentoModificado()
            {
                IdTipoDocumentoModificado = 0,
                Nombre = "Tipo Documento"
            });
            foreach (TipoDocumento bean in beans)
            {
                var doc = new TipoDocumentoModificado();
                doc.IdTipoDocumentoModificado = bean.IdTipoDocumento;
                // The label is the type name alone, with no code, placed after the "Tipo
                // Documento" prompt at key 0.
                doc.Nombre = bean.Nombre;
                documentos.Add(doc);
            }
            return new SelectList(documentos.OrderBy(c => c.IdTipoDocumentoModificado), "IdTipoDocumentoModificado", "Nombre", ID);
        }
    }
}
