/*
 * Tests the master-data screens for persons, products and carriers, the spreadsheet imports of
 * persons and products, and the carrier report, all through their MVC controllers inside the site
 * run by SitioAspNet. Each Fact runs the Casos method of the same name there. A case first gives a
 * user a company with 2 decimals. It then drives the controller actions with models validated as a
 * form post would be, and renders the returned views to HTML with the site's Razor engine. It
 * checks the notifications in TempData, the view models and the rows left in the database. The
 * import cases build small .xlsx files in memory, and the report case reads the text drawn on the
 * PDF's first page.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using System.Web;
using System.Web.Mvc;
using AgricolaData.ViewModel;
using Xunit;
using ZalviDex.Controllers;

namespace ZalviDex.Tests
{
    /// <summary>Clientes/proveedores, productos y transportistas: sus pantallas, sus cargas desde Excel y sus reportes maestros.</summary>
    public class MaestrosTests
    {
        [Fact]
        public void Un_cliente_se_registra_edita_y_elimina_y_sin_razon_social_se_ve_el_error_del_codigo()
            => SitioAspNet.Correr<Casos>(nameof(Casos.Persona));

        [Fact]
        public void Un_producto_se_registra_edita_y_elimina()
            => SitioAspNet.Correr<Casos>(nameof(Casos.Producto));

        [Fact]
        public void Un_transportista_se_registra_edita_y_elimina_y_su_reporte_sale_en_PDF_con_las_filas_guardadas()
            => SitioAspNet.Correr<Casos>(nameof(Casos.Transportista));

        [Fact]
        public void Sin_empresa_activa_las_listas_de_transportistas_y_unidades_de_medida_salen_vacias()
            => SitioAspNet.Correr<Casos>(nameof(Casos.SinEmpresa));

        [Fact]
        public void La_carga_de_personas_desde_xlsx_registra_las_filas_que_siguen_a_una_sin_RUC()
            => SitioAspNet.Correr<Casos>(nameof(Casos.CargaPersonas));

        [Fact]
        public void La_carga_de_productos_desde_xlsx_registra_las_filas_buenas_con_el_IVA_vigente_y_no_da_impuesto_a_uno_desconocido()
            => SitioAspNet.Correr<Casos>(nameof(Casos.CargaProductos));

        public class Casos : SitioAspNet.EnSitio
        {
            public void Persona()
            {
                // The company belongs to user 701 and uses 2 decimals; every controller below acts
                // as that user.
                var idEmpresa = EmpresaRegistrada(701);
                var personas = SitioAspNet.Controlador<PersonasController>(701);
                // Renders the Registrar view to HTML and checks it carries the RazonSocial input.
                Assert.Contains("name=\"RazonSocial\"", Html(personas, personas.Registrar(), "Registrar"));
                var juan = new ItemPersonaViewModel { IdTipoTipoPersona = 1, IdTipoIdentificacion = 2, Ruc = "1712345678", RazonSocial = "Juan Pérez", Direccion = "Av. Amazonas N34-12, Quito", Correo = "juan@ejemplo.ec", EsCliente = true };

                // Validated like a posted form first, so the action sees a ModelState that
                // reflects the model's own rules.
                Enviar(personas, juan, (c, m) => c.Registrar(m));
                Assert.Contains("Se ha registrado la persona con éxito", (string)personas.TempData["notification"]);
                // On success the action puts the list URL in the RedirectSuccess response header.
                Assert.EndsWith("/Personas/Listar", personas.Response.Headers["RedirectSuccess"]);
                var lista = SitioAspNet.Controlador<PersonasController>(701);
                var pagina = Html(lista, lista.Listar(null), "Listar");
                Assert.Contains("<td>1712345678</td>", pagina);
                // Lists again on the same controller to read the new person's id from the model
                // rather than from the HTML.
                var id = ((ListarPersonasViewModel)((ViewResult)lista.Listar(null)).Model).Personas.Single(p => p.Ruc == "1712345678").IdPersona;

                // Editar returns a partial view whose model is filled from the saved person.
                var edicion = (ItemPersonaViewModel)((PartialViewResult)SitioAspNet.Controlador<PersonasController>(701).Editar(id)).Model;
                edicion.Telefono = "0998887777";
                edicion.EsProveedor = true;
                Enviar(SitioAspNet.Controlador<PersonasController>(701), edicion, (c, m) => c.Editar(m));
                var editada = ((ListarPersonasViewModel)((ViewResult)SitioAspNet.Controlador<PersonasController>(701).Listar(id)).Model).Personas.Single();
                // Phone and EsProveedor change, while EsCliente keeps the true set at
                // registration.
                Assert.Equal(("0998887777", true, true), (editada.Telefono, editada.EsCliente, editada.EsProveedor));

                var sinRazonSocial = SitioAspNet.Controlador<PersonasController>(701);
                // No RazonSocial: the test expects the registration to fail, with the
                // missing-field message in the notification.
                Enviar(sinRazonSocial, new ItemPersonaViewModel { IdTipoTipoPersona = 1, IdTipoIdentificacion = 2, Ruc = "0912345678", Direccion = "Guayaquil", Correo = "x@ejemplo.ec" }, (c, m) => c.Registrar(m));
                Assert.Contains("Hubo un error en el registro. Verifique nuevamente la data ingresada. Debe ingresar la Razon Social.", (string)sinRazonSocial.TempData["notification"]);

                SitioAspNet.Controlador<PersonasController>(701).Eliminar(id);
                var otraVez = SitioAspNet.Controlador<PersonasController>(701);
                // A second delete of the same id reports that the person does not exist, so a
                // deleted person is no longer found by the controller.
                otraVez.Eliminar(id);
                Assert.Contains("Se ha producido un error al eliminar el registro de persona.<br>La persona no existe.", (string)otraVez.TempData["notification"]);
                using (var db = BaseDatos.Contexto())
                {
                    var eliminada = db.Personas.Find(id);
                    // Deletion is soft: the row stays with Activo false and a deletion date, and
                    // the company has no active person left.
                    Assert.False(eliminada.Activo);
                    Assert.NotNull(eliminada.FechaEliminacion);
                    Assert.Equal(0, db.Personas.Count(p => p.IdEmpresa == idEmpresa && p.Activo));
                }
            }

            public void Producto()
            {
                EmpresaRegistrada(702);
                var productos = SitioAspNet.Controlador<ProductoController>(702);
                // The Registrar form must carry the Codigo input.
                Assert.Contains("name=\"Codigo\"", Html(productos, productos.Registrar(), "Registrar"));
                var martillo = new ItemProductoViewModel { IdTipoArticulo = 1, Codigo = "MART-01", Nombre = "Martillo", IdUnidadMedida = 1, IdImpuesto = 4, Precio = 8.75m };

                Enviar(productos, martillo, (c, m) => c.Registrar(m));
                Assert.Contains("Se ha registrado el producto con éxito", (string)productos.TempData["notification"]);
                var lista = SitioAspNet.Controlador<ProductoController>(702);
                Assert.Contains("<td>MART-01</td>", Html(lista, lista.Listar(null), "Listar"));
                var guardado = ((ListarProductosViewModel)((ViewResult)lista.Listar(null)).Model).Productos.Single();
                // The list shows the names of the tax and unit the saved ids point to, together
                // with the price.
                Assert.Equal(("IVA 15%", "Unidad", 8.75m), (guardado.NombreImpuesto, guardado.NombreUnidadMedida, guardado.Precio));

                var edicion = (ItemProductoViewModel)((PartialViewResult)SitioAspNet.Controlador<ProductoController>(702).Editar(guardado.IdProducto)).Model;
                edicion.Precio = 9.25m;
                // Switching the tax id shows up as IVA 0% in the list below.
                edicion.IdImpuesto = 2;
                Enviar(SitioAspNet.Controlador<ProductoController>(702), edicion, (c, m) => c.Editar(m));
                var editado = ((ListarProductosViewModel)((ViewResult)SitioAspNet.Controlador<ProductoController>(702).Listar(guardado.IdProducto)).Model).Productos.Single();
                Assert.Equal(("IVA 0%", 9.25m), (editado.NombreImpuesto, editado.Precio));
                // The same model is reused with a negative price; the edit is refused with the
                // message checked below.
                edicion.Precio = -1m;
                var rechazada = SitioAspNet.Controlador<ProductoController>(702);
                Enviar(rechazada, edicion, (c, m) => c.Editar(m));
                Assert.Contains("Se ha producido un error al actualizar el registro de producto.<br>El precio no puede ser negativo.", (string)rechazada.TempData["notification"]);
                using (var db = BaseDatos.Contexto())
                {
                    // The company's decimals are raised to 5 directly in the database before the
                    // edit form is read again.
                    db.Empresas.Single(e => e.IdUsuario == 702).NumDecimales = 5;
                    db.SaveChanges();
                }
                // Assert.Equal compares decimal values, so 9.25 with extra trailing zeros such as
                // 9.25000 would still pass; the check is on the value only.
                Assert.Equal(9.25m, ((ItemProductoViewModel)((PartialViewResult)SitioAspNet.Controlador<ProductoController>(702).Editar(guardado.IdProducto)).Model).Precio);

                SitioAspNet.Controlador<ProductoController>(702).Eliminar(guardado.IdProducto);
                var otraVez = SitioAspNet.Controlador<ProductoController>(702);
                // A second delete reports the product as missing, like persons.
                otraVez.Eliminar(guardado.IdProducto);
                Assert.Contains("Se ha producido un error al eliminar el registro de producto.<br>El producto no existe.", (string)otraVez.TempData["notification"]);
                Assert.Empty(((ListarProductosViewModel)((ViewResult)SitioAspNet.Controlador<ProductoController>(702).Listar(null)).Model).Productos);
                using (var db = BaseDatos.Contexto())
                    Assert.False(db.Productos.Find(guardado.IdProducto).Activo);
            }

            public void Transportista()
            {
                EmpresaRegistrada(703);
                var transportistas = SitioAspNet.Controlador<TransportistaController>(703);
                Enviar(transportistas, new ItemTransportistaViewModel { IdTipoIdentificacion = 1, Identificacion = "1790098765001", RazonSocial = "Carga Andina", Matricula = "PBA-1234" }, (c, m) => c.Registrar(m));
                Assert.Contains("Se ha registrado el transportista con éxito", (string)transportistas.TempData["notification"]);
                var segundo = SitioAspNet.Controlador<TransportistaController>(703);
                // Another carrier with a different identification type, so the report can show one
                // kept and one deleted.
                Enviar(segundo, new ItemTransportistaViewModel { IdTipoIdentificacion = 2, Identificacion = "1102233445", RazonSocial = "Luis Gomez", Matricula = "LBC-0101" }, (c, m) => c.Registrar(m));
                var lista = SitioAspNet.Controlador<TransportistaController>(703);
                Assert.Contains("<td>PBA-1234</td>", Html(lista, lista.Listar(null), "Listar"));
                // Ids keyed by identification; ToDictionary throws if two carriers share one.
                var ids = ((ListarTransportistaViewModel)((ViewResult)lista.Listar(null)).Model).Transportistas.ToDictionary(t => t.Identificacion, t => t.IdTransportista);

                var edicion = (ItemTransportistaViewModel)((PartialViewResult)SitioAspNet.Controlador<TransportistaController>(703).Editar(ids["1790098765001"])).Model;
                edicion.Matricula = "PBA-5678";
                Enviar(SitioAspNet.Controlador<TransportistaController>(703), edicion, (c, m) => c.Editar(m));
                // The second carrier is deleted, then deleted again to see the not-found message.
                SitioAspNet.Controlador<TransportistaController>(703).Eliminar(ids["1102233445"]);
                var otraVez = SitioAspNet.Controlador<TransportistaController>(703);
                otraVez.Eliminar(ids["1102233445"]);
                Assert.Contains("Se ha producido un error al eliminar el registro del transportista.<br>El transportista no existe.", (string)otraVez.TempData["notification"]);
                var quedan = ((ListarTransportistaViewModel)((ViewResult)SitioAspNet.Controlador<TransportistaController>(703).Listar(null)).Model).Transportistas;
                // Only the edited first carrier remains, with its new plate.
                Assert.Equal("PBA-5678", Assert.Single(quedan).Matricula);

                // Report of the remaining carriers for the company.
                var pdf = (FileContentResult)SitioAspNet.Controlador<TransportistaController>(703).ReporteMaestroTransportista("PDF");
                Assert.Equal(("application/pdf", "Portafolio Transportista.pdf"), (pdf.ContentType, pdf.FileDownloadName));
                // Each text drawn on the page appears in the content stream as (text)Tj; the
                // deleted carrier's identification must be absent.
                var contenido = TextoPdf(pdf.FileContents);
                Assert.Contains("(rptMaestroTransportista)Tj", contenido);
                Assert.Contains("(1790098765001)Tj", contenido);
                Assert.Contains("(Carga Andina)Tj", contenido);
                Assert.Contains("(PBA-5678)Tj", contenido);
                Assert.DoesNotContain("(1102233445)Tj", contenido);
            }

            public void SinEmpresa()
            {
                // No company is set up for user 706 in these cases; the test expects both lists
                // empty rather than an error.
                Assert.Empty(((ListarTransportistaViewModel)((ViewResult)SitioAspNet.Controlador<TransportistaController>(706).Listar(null)).Model).Transportistas);
                Assert.Empty(((ListarUnidadesMedidaViewModel)((ViewResult)SitioAspNet.Controlador<UnidadMedidaController>(706).Listar(null)).Model).Unidades);
            }

            public void CargaPersonas()
            {
                var idEmpresa = EmpresaRegistrada(704);
                // La fila sin RUC va después de Ana: la persona se busca por su RUC exacto, y un RUC vacío no es el de Ana.
                var cabecera = new[] { "TipoPersona", "TipoIdentificacion", "RucCedula", "RazonSocial", "NombreComercial", "Direccion", "Telefono", "Correo1", "Correo2" };
                // Three rows, the middle one without RUC; an empty value becomes an empty cell, so
                // the columns after it keep their places.
                var archivo = Xlsx(cabecera,
                    new[] { "NATURAL", "Cedula", "0923456789", "Ana Torres", "Tienda Ana", "Cdla. Kennedy, Guayaquil", "042222222", "ana@ejemplo.ec", "ana2@ejemplo.ec" },
                    new[] { "NATURAL", "Cedula", "", "Sin identificación", "", "Loja", "072111111", "sinid@ejemplo.ec", "" },
                    new[] { "JURIDICA", "Ruc", "0992345678001", "Distribuidora Costa S.A.", "Discosta", "Av. Quito 200, Guayaquil", "043333333", "ventas@discosta.ec", "" });
                var personas = SitioAspNet.Controlador<PersonasController>(704);

                // .Result blocks on the async action; the view it returns is rendered to find the
                // message.
                var pagina = Html(personas, personas.CargarPersonas(new FormCollection(), new ArchivoSubido("personas.xlsx", TipoXlsx, archivo)).Result, "CargarPersonas");

                Assert.Contains("Se registraron correctamente los personas", pagina);
                using (var db = BaseDatos.Contexto())
                {
                    var ana = db.Personas.Single(p => p.IdEmpresa == idEmpresa && p.Ruc == "0923456789");
                    // Upper-case types in the sheet are stored as the catalog entries, e.g.
                    // NATURAL ends as Natural, JURIDICA as Jurídica.
                    Assert.Equal(("Ana Torres", "Tienda Ana", "ana2@ejemplo.ec", "Natural", "Cedula"), (ana.RazonSocial, ana.NombreComercial, ana.Correo2, ana.TipoPersona.Nombre, ana.TipoIdentificacion.Descripcion));
                    var costa = db.Personas.Single(p => p.IdEmpresa == idEmpresa && p.Ruc == "0992345678001");
                    Assert.Equal(("Distribuidora Costa S.A.", "Jurídica", "Ruc"), (costa.RazonSocial, costa.TipoPersona.Nombre, costa.TipoIdentificacion.Descripcion));
                    // Every sheet row, the one without RUC included, leaves one record in
                    // ArchivoPersonas: three rows, three records.
                    Assert.Equal(3, db.ArchivoPersonas.Count(a => a.IdEmpresa == idEmpresa));
                }
                // The same import called directly with company and user ids; its single row comes
                // back marked as created.
                var filas = new ZalviDex.Clases.ArchivoPersonaClass().RegistrarArchivoAsync(new ArchivoSubido("personas.xlsx", TipoXlsx, Xlsx(cabecera, new[] { "NATURAL", "Cedula", "1712345678", "Luis Paz", "", "Quito", "022", "luis@ejemplo.ec", "" })), idEmpresa, 704).Result;
                Assert.True(Assert.Single(filas).CreadaCorrecta);
                // User 707 gets a company from BaseDatos.Empresa alone, without the owner and
                // decimals EmpresaRegistrada sets, and the import still succeeds.
                BaseDatos.Empresa(707);
                var otroUsuario = SitioAspNet.Controlador<PersonasController>(707);
                Assert.Contains("Se registraron correctamente los personas", Html(otroUsuario, otroUsuario.CargarPersonas(new FormCollection(), new ArchivoSubido("personas.xlsx", TipoXlsx, Xlsx(cabecera, new[] { "NATURAL", "Cedula", "1709876543", "Rosa Vera", "", "Quito", "022", "rosa@ejemplo.ec", "" }))).Result, "CargarPersonas"));
                var sinCorreo2 = SitioAspNet.Controlador<PersonasController>(704);
                // A header with only the first eight columns, without Correo2, is refused with the
                // general check message.
                Assert.Contains("Verifique que todos los datos ingresados sean correctos.", Html(sinCorreo2, sinCorreo2.CargarPersonas(new FormCollection(), new ArchivoSubido("personas.xlsx", TipoXlsx, Xlsx(cabecera.Take(8).ToArray(), new[] { "NATURAL", "Cedula", "1798765432", "Eva Ruiz", "", "Quito", "022", "eva@ejemplo.ec" }))).Result, "CargarPersonas"));
            }

            public void CargaProductos()
            {
                var idEmpresa = EmpresaRegistrada(705);
                // object[] so a price can be a double, written as a numeric cell, or a string,
                // written as text.
                var cabecera = new object[] { "Tipo", "Nombre", "Precio", "Impuesto", "UnidadMedida", "Codigo", "CodigoAuxiliar", "PrecioManual" };
                // Clavos names IVA 12% and is expected to end with IVA 15%; Corte has its price as
                // text and PrecioManual SI; Pintura names a rate the import does not match.
                var archivo = Xlsx(cabecera,
                    new object[] { "BIEN", "Clavos 2 pulgadas", 3.5, "IVA 12%", "Caja de cartón", "CLAV-02", "7861", "NO" },
                    new object[] { "BIEN", "Tuercas", 0.1, "IVA 15%", "Caja", "TUER-01", "", "NO" },
                    new object[] { "SERVICIO", "Corte de madera", "5", "IVA 0%", "Unidad", "CORT-01", "", "SI" },
                    new object[] { "BIEN", "Pintura", 18.9, "IVA 13%", "Unidad", "PINT-01", "", "NO" });
                var productos = SitioAspNet.Controlador<ProductoController>(705);

                var pagina = Html(productos, productos.CargarProductos(new FormCollection(), new ArchivoSubido("productos.xlsx", TipoXlsx, archivo)).Result, "CargarProductos");

                Assert.Contains("Se registro correctamente los artículos", pagina);
                var lista = ((ListarProductosViewModel)((ViewResult)SitioAspNet.Controlador<ProductoController>(705).Listar(null)).Model).Productos;
                var clavos = lista.Single(p => p.Codigo == "CLAV-02");
                // The 3.5 numeric cell becomes 3.5m, and NO becomes PrecioManual false.
                Assert.Equal(("Clavos 2 pulgadas", 3.5m, "IVA 15%", "Caja de cartón", "7861", false), (clavos.Nombre, clavos.Precio, clavos.NombreImpuesto, clavos.NombreUnidadMedida, clavos.CodigoAuxiliar, clavos.PrecioManual));
                var corte = lista.Single(p => p.Codigo == "CORT-01");
                // The text price "5" is read as 5m, and SI becomes true.
                Assert.Equal(("IVA 0%", "Unidad", 5m, true), (corte.NombreImpuesto, corte.NombreUnidadMedida, corte.Precio, corte.PrecioManual));
                // The unknown rate leaves Pintura without a tax name, whether or not it is listed.
                Assert.DoesNotContain(lista, p => p.Codigo == "PINT-01" && p.NombreImpuesto != null);
                // "Caja" matches the unit of that exact name, not "Caja de cartón".
                Assert.Equal("Caja", lista.Single(p => p.Codigo == "TUER-01").NombreUnidadMedida);
                using (var db = BaseDatos.Contexto())
                    Assert.Equal(4, db.ArchivoProductos.Count(a => a.IdEmpresa == idEmpresa));
                var filas = new ZalviDex.Clases.ArchivoProductoClass().RegistrarArchivoAsync(new ArchivoSubido("productos.xlsx", TipoXlsx, Xlsx(cabecera, new object[] { "BIEN", "Brocas", 2.5, "IVA 15%", "Unidad", "BROC-01", "", "NO" })), idEmpresa, 705).Result;
                Assert.True(Assert.Single(filas).CreadaCorrecta);
                var sinPrecioManual = SitioAspNet.Controlador<ProductoController>(705);
                // A header without its eighth column, PrecioManual, is refused with the general
                // check message.
                Assert.Contains("Verifique que todos los datos ingresados sean correctos.", Html(sinPrecioManual, sinPrecioManual.CargarProductos(new FormCollection(), new ArchivoSubido("productos.xlsx", TipoXlsx, Xlsx(cabecera.Take(7).ToArray(), new object[] { "BIEN", "Lijas", 0.5, "IVA 15%", "Unidad", "LIJA-01", "" }))).Result, "CargarProductos"));
            }

            /// <summary>Una empresa como la deja su registro: su dueño es el usuario y trabaja con 2 decimales.</summary>
            private static long EmpresaRegistrada(long idUsuario)
            {
                // BaseDatos.Empresa gives a point of sale; its company is then made the user's,
                // with 2 decimals, in one save.
                var idEmpresa = (long)BaseDatos.Empresa(idUsuario).IdEmpresa;
                using (var db = BaseDatos.Contexto())
                {
                    var empresa = db.Empresas.Find(idEmpresa);
                    empresa.IdUsuario = idUsuario;
                    empresa.NumDecimales = 2;
                    db.SaveChanges();
                }
                return idEmpresa;
            }

            /// <summary>Como el enlazador de modelos al recibir el formulario: valida el modelo y llama a la acción.</summary>
            private static void Enviar<TC, TM>(TC controller, TM modelo, System.Action<TC, TM> accion) where TC : Controller
            {
                // Metadata for the model's runtime value under its declared type, as the binder
                // would build it for the posted form.
                var metadatos = ModelMetadataProviders.Current.GetMetadataForType(() => modelo, typeof(TM));
                // The validator covers the model's properties and the model itself; each error
                // goes into ModelState under its member name. Without this, a direct call would
                // see an empty ModelState and accept any model as valid.
                foreach (var error in ModelValidator.GetModelValidator(metadatos, controller.ControllerContext).Validate(null))
                    controller.ModelState.AddModelError(error.MemberName, error.Message);
                accion(controller, modelo);
            }

            /// <summary>El contenido de la primera página de un PDF (cada texto como "(texto)Tj").</summary>
            internal static string TextoPdf(byte[] pdf) => Encoding.GetEncoding("iso-8859-1").GetString(new iTextSharp.text.pdf.PdfReader(pdf).GetPageContent(1));

            /// <summary>La página (o el parcial) que devuelve la acción, dibujada con su vista Razor.</summary>
            internal static string Html(Controller controller, ActionResult resultado, string vista)
            {
                // Only view results can be rendered; a redirect or file result makes this cast
                // throw.
                var vr = (ViewResultBase)resultado;
                // An empty ViewName means the view named after the action, so the caller passes
                // that name as vista.
                var nombre = string.IsNullOrEmpty(vr.ViewName) ? vista : vr.ViewName;
                // Partial results are looked up as partial views, others as full views with their
                // default layout (master null); if none is found, hallada.View is null and
                // rendering throws.
                var hallada = resultado is PartialViewResult
                    ? ViewEngines.Engines.FindPartialView(controller.ControllerContext, nombre)
                    : ViewEngines.Engines.FindView(controller.ControllerContext, nombre, null);
                using (var texto = new StringWriter())
                {
                    // The ViewData and TempData the action returned are what the view sees while
                    // it writes into texto.
                    hallada.View.Render(new ViewContext(controller.ControllerContext, hallada.View, vr.ViewData, vr.TempData, texto), texto);
                    return texto.ToString();
                }
            }

            private const string TipoXlsx = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

            /// <summary>Un .xlsx de una hoja: textos en línea y números.</summary>
            private static byte[] Xlsx(params object[][] filas)
            {
                // Cells have no r attribute, so their column follows their order in the row; every
                // value, even an empty one, writes a cell.
                var hoja = new StringBuilder("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
                foreach (var fila in filas)
                    hoja.Append("<row>").Append(string.Concat(fila.Select(v => v is double d ? "<c><v>" + d.ToString(System.Globalization.CultureInfo.InvariantCulture) + "</v></c>"
                        : (string)v == "" ? "<c/>" : "<c t=\"inlineStr\"><is><t>" + SecurityElement.Escape((string)v) + "</t></is></c>"))).Append("</row>");
                hoja.Append("</sheetData></worksheet>");
                const string rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
                // The smallest package a reader needs: content types, the root relation to the
                // workbook, the workbook with one sheet named Hoja1, its relation to the sheet,
                // and the sheet itself.
                var partes = new (string, string)[]
                {
                    ("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>"),
                    ("_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"" + rel + "/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>"),
                    ("xl/workbook.xml", "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"" + rel + "\"><sheets><sheet name=\"Hoja1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>"),
                    ("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"" + rel + "/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>"),
                    ("xl/worksheets/sheet1.xml", hoja.ToString())
                };
                using (var memoria = new MemoryStream())
                {
                    // The ZipArchive is disposed before ToArray because the archive's central
                    // directory is written on dispose; entries are written as UTF-8 without a
                    // byte-order mark.
                    using (var zip = new ZipArchive(memoria, ZipArchiveMode.Create))
                        foreach (var (nombre, xml) in partes)
                            using (var escritor = new StreamWriter(zip.CreateEntry(nombre).Open(), new UTF8Encoding(false)))
                                escritor.Write(xml);
                    return memoria.ToArray();
                }
            }
        }
    }
}
