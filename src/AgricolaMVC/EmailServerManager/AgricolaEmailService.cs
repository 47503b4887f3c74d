namespace AgricolaMVC.EmailServerManager
{
    /// <summary>El servicio de correo bajo el nombre que usan Personas y Transportista (solo lo construyen): es ZalviDex.EmailServerManager.MailService.</summary>
    public class AgricolaEmailService : ZalviDex.EmailServerManager.MailService { }
}
