namespace Efacturity.Logic.Services
{
    /// <summary>Lo que la pantalla de personas recibe de la consulta de un RUC (PersonasController.GetDatosSri): el mismo contenido, bajo su nombre.</summary>
    public class DatosPersonaSriJalvotec : DatosPersonaSriEfacturity { }
}
