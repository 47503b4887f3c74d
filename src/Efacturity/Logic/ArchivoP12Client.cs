using Efacturity.Logic.General;

namespace Efacturity.Logic
{
    /// <summary>Lo que acompaña a un archivo subido por una empresa: su clave, el usuario, la empresa y dónde quedó guardado.</summary>
    public class ArchivoP12Dto
    {
        public string Clave { get; set; }
        public long IdUsuario { get; set; }
        public long FkEmpresa { get; set; }
        public string Ruta { get; set; }
    }

    public class ArchivoP12Client : ClienteBase
    {
        /// <summary>Prepara la subida de un archivo con su clave para el usuario que hace la petición y su empresa.</summary>
        public ArchivoP12Dto ConfigurarArchivoP12(string clave)
        {
            return new ArchivoP12Dto { Clave = clave, IdUsuario = GetIdUsuario(), FkEmpresa = GetIdEmpresa() };
        }
    }
}
