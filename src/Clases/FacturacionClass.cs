using AgricolaData.Entities;
using Efacturity.Logic;
using NLog;
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Linq;
using System.Security.Claims;
using System.Web;
using System.Web.Hosting;
using System.Web.Mvc;
using System.Web.Routing;
using AgricolaData.ViewModel;

namespace ZalviDex.Clases
{
    /// <summary>
    /// Shared e-invoicing helpers: access key, environment, file uploads, signature check and the
    /// invoice RIDE.
    /// </summary>
    public class FacturacionClass
    {
        private Logger _logger = LogManager.GetLogger("AppDomainLog");

        /// <summary>
        /// La clave de acceso de 49 dígitos del SRI: fecha (ddMMyyyy), tipo de comprobante, RUC, ambiente, establecimiento,
        /// punto de emisión, secuencial, código numérico, tipo de emisión 1 y el dígito verificador módulo 11.
        /// </summary>
        public string ClaveAcceso(string fecha, string tipoComprobante, string rucEmpresa, string ambiente, string estab, string ptoEmi, string secuencial, string codigoNumerico)
            => new CFuncionesComprobantesElectronicos().ClaveAcceso(fecha, tipoComprobante, rucEmpresa.Trim(), ambiente, estab, ptoEmi, secuencial, codigoNumerico);

        /// <summary>El ambiente que dice la clave de acceso (su dígito 24: 1 pruebas, 2 producción), como lo imprime el RIDE.</summary>
        public static string Ambiente(string claveAcceso) => claveAcceso?.Length == 49 && claveAcceso[23] == '1' ? "PRUEBAS" : "PRODUCCION";

        /// <summary>
        /// Guarda el archivo de notificación en la carpeta ArchivosNotificacion (bajo la carpeta de trabajo) y devuelve su
        /// registro, sin guardar; null si no llegó archivo o no se pudo guardar.
        /// </summary>
        public async Task<MensajeArchivoNotificacion> SubirArchivoMensaje(HttpPostedFileBase archivo)
        {
            // Returns null before touching the disk when no file arrives or it is empty.
            if (archivo == null || archivo.ContentLength == 0) return null;
            try
            {
                // The relative path resolves against the process working directory.
                // CreateDirectory does nothing if the folder exists.
                var carpeta = Directory.CreateDirectory("ArchivosNotificacion").FullName;
                // The prefix has second resolution. Two uploads with the same name in the same
                // second share a path, and File.Create overwrites the first.
                var ruta = Path.Combine(carpeta, DateTime.Now.ToString("yyyyMMddHHmmss") + "_" + Path.GetFileName(archivo.FileName));
                using (var destino = File.Create(ruta))
                {
                    await archivo.InputStream.CopyToAsync(destino);
                }
                // The record is not saved; the caller persists it.
                return new MensajeArchivoNotificacion
                {
                    Activo = true,
                    RutaArchivo = ruta,
                    ConfirmacionMensajeNotificacion = false,
                    FechaCreacion = DateTime.Now,
                    UsuarioCreacion = HttpContext.Current?.User?.Identity?.Name,
                };
            }
            catch (Exception ex)
            {
                // Any failure is logged and reported as null.
                _logger.Error("SUBIR ARCHIVO NOTIFICACION: " + ex.Message + " STACKTRACE:" + ex.StackTrace);
                return null;
            }
        }
    
        /// <summary>
        /// Guarda la firma electrónica (.p12) de la empresa en FirmasElectronicas/{empresa}/ (bajo la carpeta de trabajo),
        /// donde la lee el firmador, y devuelve el archivo con su ruta.
        /// </summary>
        public async Task<ArchivoP12Dto> SubirArchivoP12(ArchivoP12Dto archivo, HttpPostedFileBase firma)
        {
            // Each company gets its own subfolder.
            var carpeta = Directory.CreateDirectory(Path.Combine("FirmasElectronicas", archivo.FkEmpresa.ToString())).FullName;
            archivo.Ruta = Path.Combine(carpeta, DateTime.Now.ToString("yyyyMMddHHmmss") + "_" + Path.GetFileName(firma.FileName));
            using (var destino = File.Create(archivo.Ruta))
            {
                await firma.InputStream.CopyToAsync(destino);
            }
            return archivo;
        }

        /// <summary>
        /// Abre la firma con su clave; si abre y tiene su clave privada, devuelve el registro de la firma de la empresa (sin
        /// guardar) con el emisor y las fechas de validez del certificado; si no, null.
        /// </summary>
        public async Task<Tbdatosfacturacionelectronica> FirmaXmlValidador(ArchivoP12Dto archivo)
        {
            // If the file holds several certificates with a private key, the last one is kept.
            X509Certificate2 certificado = null;
            try
            {
                var certificados = new X509Certificate2Collection();
                // A wrong password or unreadable file throws CryptographicException. That is
                // logged and ends in null.
                certificados.Import(archivo.Ruta, archivo.Clave, X509KeyStorageFlags.Exportable);
                foreach (var candidato in certificados)
                    if (candidato.HasPrivateKey) certificado = candidato;
            }
            catch (CryptographicException ex)
            {
                _logger.Error("FIRMA ELECTRONICA: " + ex.Message);
            }
            // The method has no other await, so the result is wrapped here.
            if (certificado == null) return await Task.FromResult<Tbdatosfacturacionelectronica>(null);
            // The format uses invariant day and month names, and zzz writes the machine's offset,
            // such as -05:00.
            const string formato = "ddd MMM dd HH:mm:ss 'GMT'zzz yyyy";
            return new Tbdatosfacturacionelectronica
            {
                Activo = true,
                FkEmpresa = archivo.FkEmpresa,
                IdUsuario = archivo.IdUsuario,
                Dfeubicacionarchivop12 = archivo.Ruta,
                Dfecontrasena = archivo.Clave,
                CompanyIssuerCommonName = certificado.GetNameInfo(X509NameType.SimpleName, true),
                ValidationFrom = certificado.NotBefore,
                ValidationTo = certificado.NotAfter,
                ValidationFromString = certificado.NotBefore.ToString(formato, CultureInfo.InvariantCulture),
                ValidationToString = certificado.NotAfter.ToString(formato, CultureInfo.InvariantCulture),
                FechaCreacion = DateTime.Now,
                UsuarioCreacion = HttpContext.Current?.User?.Identity?.Name,
            };
        }

        /// <summary>
        /// El RIDE de una factura, el mismo que da OrdenFacturacionController: se genera en una petición propia a nombre del
        /// usuario que creó el documento (el servicio de autorización corre fuera de toda petición). null si no se generó.
        /// </summary>
        public async Task<ViewPathPDFDTo> GeneracionRide(PdfDTO pdfDTO)
        {
            // A missing document or a null IdUsuario yields user 0.
            long idUsuario;
            using (var contexto = new MelroraData.Context())
                idUsuario = contexto.DocumentoCabecera.Where(c => c.IdDocumentoCabecera == pdfDTO.Id).Select(c => c.IdUsuario).FirstOrDefault().GetValueOrDefault();
            // The current context is kept so it is restored in finally, even when generation
            // throws.
            HttpContext anterior = HttpContext.Current;
            // An empty worker request gives controller code a request-shaped HttpContext to read.
            var peticion = new HttpContext(new SimpleWorkerRequest("", "", new StringWriter()))
            {
                // A non-empty authentication type makes the identity authenticated. The user id
                // travels as NameIdentifier.
                User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, idUsuario.ToString()) }, "Forms"))
            };
            try
            {
                // This is set before the controller is built, so everything it runs sees this
                // request.
                HttpContext.Current = peticion;
                var controlador = new AgricolaMVC.Controllers.OrdenFacturacionController();
                controlador.ControllerContext = new ControllerContext(new HttpContextWrapper(peticion), new RouteData(), controlador);
                if (!await controlador.GenerarPdfAsync(pdfDTO.Id))
                    return null;
                // A fresh context reads the pathDocRide that the controller just saved.
                using (var contexto = new MelroraData.Context())
                    return new ViewPathPDFDTo { RutaPDF = contexto.DocumentoCabecera.Where(c => c.IdDocumentoCabecera == pdfDTO.Id).Select(c => c.pathDocRide).FirstOrDefault() };
            }
            finally
            {
                HttpContext.Current = anterior;
            }
        }
    }
}
