/*
 * Declares the ItemArchivoProductoViewModel type, which has no members of its own.
 */
namespace AgricolaData.ViewModel
{
    public class ItemArchivoProductoViewModel
    {
    }
}
