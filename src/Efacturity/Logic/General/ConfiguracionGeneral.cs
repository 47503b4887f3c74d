using System.Configuration;

namespace Efacturity.Logic.General
{
    /// <summary>Las direcciones de la recepción del SRI de Web.config (SriRecepcionProduccion, SriRecepcionPruebas).</summary>
    public static class ConfiguracionGeneral
    {
        public static string GetSoapAddressRecepcion() => ConfigurationManager.AppSettings["SriRecepcionProduccion"];
        public static string GetSoapAddressPruebasRecepcion() => ConfigurationManager.AppSettings["SriRecepcionPruebas"];
    }
}
