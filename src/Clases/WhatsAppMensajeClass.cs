/*
 * Declares WhatsAppMensajeClass, a public class with no members at all.
 */
namespace ZalviDex.Clases
{
    public class WhatsAppMensajeClass
    {
    }
}
