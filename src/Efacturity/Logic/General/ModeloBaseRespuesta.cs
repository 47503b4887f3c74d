/*
 * Result of an operation: success flag, defaulting to true, plus message and user Id.
 */
namespace Efacturity.Logic.General
{
    public class ModeloBaseRespuesta
    {
        public ModeloBaseRespuesta()
        {
            Exitoso = true;
        }

        public bool Exitoso { get; set; }
        public string Mensaje { get; set; }
        public long? IdUsuario { get; set; }
    }
}
