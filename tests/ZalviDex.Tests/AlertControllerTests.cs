/*
 * Tests for AlertController. One checks that ShowAlert returns a view and leaves the exact
 * SweetAlert script under the "notification" key of TempData. The other uploads a small image
 * through CargarArchivos, then checks the redirect to Home/Index and the bytes written to disk.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Claims;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Xunit;
using ZalviDex.Controllers;

namespace ZalviDex.Tests
{
    public class AlertControllerTests
    {
        [Fact]
        public void ShowAlert_deja_la_notificacion_SweetAlert_en_TempData()
        {
            var controller = new AlertController();

            var resultado = controller.ShowAlert();

            Assert.IsType<ViewResult>(resultado);
            Assert.Equal("<script language='javascript'>Swal.fire('SUCCESS', 'El tutorial ha finalizado con éxito','success')</script>",
                controller.TempData["notification"]);
        }

        [Fact]
        public async System.Threading.Tasks.Task CargarArchivos_guarda_la_imagen_y_vuelve_al_inicio()
        {
            var carpeta = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var anterior = Directory.GetCurrentDirectory();
            // The working directory moves to a new random temporary folder, and the saved file is
            // looked up under that folder; the finally block puts back the previous directory even
            // when an assertion fails.
            Directory.SetCurrentDirectory(carpeta);
            try
            {
                var controller = new AlertController();
                controller.ControllerContext = new ControllerContext(Contexto.Http(7), new RouteData(), controller);
                var imagen = new ArchivoSubido("logo.png", "image/png", new byte[] { 137, 80, 78, 71 });

                var resultado = await controller.CargarArchivos(new FormCollection(), new List<HttpPostedFileBase> { imagen });

                var redireccion = Assert.IsType<RedirectToRouteResult>(resultado);
                Assert.Equal("Home", redireccion.RouteValues["controller"]);
                Assert.Equal("Index", redireccion.RouteValues["action"]);
                var guardado = Path.Combine(carpeta, "C:\\Users\\usuario\\Videos\\Apidescargav10\\wwwroot", "ImagenMantenimiento.jpg");
                // The saved file must hold exactly the four uploaded bytes and is named
                // ImagenMantenimiento.jpg, not after the uploaded logo.png.
                Assert.Equal(new byte[] { 137, 80, 78, 71 }, File.ReadAllBytes(guardado));
            }
            finally
            {
                Directory.SetCurrentDirectory(anterior);
            }
        }
    }
}
