/*
 * Builds and sends notification emails for billing documents (invoices, reimbursement invoices,
 * received purchase documents, purchase settlements, credit and debit notes, withholdings,
 * remission guides and proformas), and streams stored XML and PDF files to the browser. A typical
 * mail method loads one header row through the shared context and picks a recipient: the
 * document's Persona, the issuing Empresa, or an address the caller passes in. It then fills an
 * EmailEnvioFacturaViewModel with a sequence number and a company name, renders a Razor template
 * through MailService using an HttpContext, and attaches the XML and PDF named after the
 * document's access key. It sends over SMTP using the SmtpHost and SmtpPort appSettings, and
 * several methods call SaveChanges afterwards. Every Task-returning method catches any exception
 * and reports it as false, while the synchronous test sender rethrows.
 */
using AgricolaData;
using AgricolaData.Entities;
using AgricolaData.ViewModel.EmailViewModels;
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web;


namespace ZalviDex.Clases
{
    /// <summary>
    /// Each instance owns one data context and one logger, and every method reads through that
    /// context. Run only one method at a time per instance, because Entity Framework contexts must
    /// not be used by concurrent operations.
    /// </summary>
    public class EnvioCorreoClass
    {
        /// <summary>
        /// Named NLog logger. Only the reimbursement methods, the recipient overload of
        /// EnviarCorreoAsync, the purchase-text method, the proforma attachment step and the
        /// debit-note method write to it; the other methods return false without logging.
        /// </summary>
        private NLog.Logger _logger = NLog.LogManager.GetLogger("AppDomainLog");
        /// <summary>
        /// Shared by every method of the instance. Navigation properties such as documento.Empresa
        /// and documento.Persona are read without Include in most methods, so they depend on how
        /// this context loads related rows. SaveChanges flushes whatever it currently tracks.
        /// </summary>
        private MelroraData.Context _context = new MelroraData.Context();


        public EnvioCorreoClass() {
            _context = new MelroraData.Context();
        }

        /// <summary>
        /// Sends the invoice mail with a fixed one-line HTML heading instead of a rendered
        /// template. Both attachments are added unguarded, so a missing XML or PDF makes the
        /// Attachment constructor throw, no mail is sent and the method returns false.
        /// </summary>
        public async Task<bool> EnviarCorreoAsync2(Int64 IdDocumentoCabecera)
        {
            
            try
            {
                
                // If no header matches, documento is null. The ?. chain below still yields "", but
                // documento.Empresa on the From line throws, and the catch turns that into false.
                DocumentoCabecera documento = _context.DocumentoCabecera.FirstOrDefault(c => c.IdDocumentoCabecera == IdDocumentoCabecera);
                // Only this primary address becomes the recipient. An empty string makes
                // MailAddressCollection.Add throw ArgumentException, so a customer without a
                // stored email gives false.
                string correo = documento?.Persona?.Correo ?? "";
                string correo2 = documento?.Persona?.Correo2 ?? "";
                // The inner using disposes the attachment collection, which closes the file
                // streams that the Attachment(path) constructors opened, before the message itself
                // is disposed.
                using (MailMessage mail = new MailMessage())
                using (mail.Attachments)
                {
                    // The sender address is fixed; only the display name varies. It is the issuing
                    // company's RazonSocial, so the recipient sees the company name.
                    mail.From = new MailAddress("noreply@facturacion.example", documento.Empresa.RazonSocial);
                    mail.To.Add(correo);
                    mail.Subject = "Se ha generado una nueva factura";
                    mail.Body = "<h1>Nuevo documento electrónico generado</h1>";
                    mail.IsBodyHtml = true;
                    // Both file names are the document's access key plus an extension, one under
                    // the authorized-documents folder and one under the pdf folder. For example,
                    // key K gives documentosautorizados\K.xml and pdf\K.pdf.
                    mail.Attachments.Add(new System.Net.Mail.Attachment(@"C:\PruebasFacturacion\documentosautorizados\"+ documento.ClaveAccesoXML +".xml"));
                    mail.Attachments.Add(new System.Net.Mail.Attachment(@"C:\PruebasFacturacion\pdf\" + documento.ClaveAccesoXML + ".pdf"));
                    // Host and port come from the SmtpHost and SmtpPort appSettings keys. A
                    // missing or non-numeric port makes int.Parse throw before any connection is
                    // made, and the catch reports that as false.
                    using (SmtpClient smtp = new SmtpClient(System.Configuration.ConfigurationManager.AppSettings["SmtpHost"], int.Parse(System.Configuration.ConfigurationManager.AppSettings["SmtpPort"])))
                    {
                        // Default Windows credentials are turned off so the explicit account on
                        // the next line is used. EnableSsl makes the client negotiate TLS before
                        // sending.
                        smtp.UseDefaultCredentials = false;
                        smtp.Credentials = new System.Net.NetworkCredential("noreply@facturacion.example", "<smtp-app-password>");
                        smtp.EnableSsl = true;
                        // Awaited inside both using blocks, so the message and its attachment
                        // streams stay open until the send finishes; disposing them earlier would
                        // close the streams in the middle of the send.
                        await smtp.SendMailAsync(mail);
                    }                        
                }
                return true;
            }
            catch (System.Exception es)
            {
                // Any failure (lookup, address, file, configuration or SMTP) ends here and reaches
                // the caller only as false.
                return false;
            }
        }

        /// <summary>
        /// Sends the template-based invoice mail to the customer's primary address. Each attachment
        /// is wrapped in its own try, so a missing XML or PDF drops only that file and the mail
        /// still goes out.
        /// </summary>
        public async Task<bool> EnviarCorreoAsync(Int64 IdDocumentoCabecera)
        {
            try
            {
                DocumentoCabecera documento = _context.DocumentoCabecera.FirstOrDefault(c => c.IdDocumentoCabecera == IdDocumentoCabecera);
                // The company is loaded separately by IdEmpresa to supply the name used in the
                // model. If documento is null, evaluating documento.IdEmpresa for this query
                // throws and the method returns false.
                Empresa empresa = _context.Empresas.FirstOrDefault(c => c.IdEmpresa == documento.IdEmpresa);
                string correo = documento?.Persona?.Correo ?? "";
                string correo2 = documento?.Persona?.Correo2 ?? "";
                using (MailMessage mail = new MailMessage())
                using (mail.Attachments)
                {
                    EmailEnvioFacturaViewModel model = new EmailEnvioFacturaViewModel();
                    // HttpContext.Current is captured synchronously, before any await, and handed
                    // to the renderer explicitly. A call made outside a request passes null here.
                    System.Web.HttpContext context = System.Web.HttpContext.Current;
                    // MailService exposes the renderer through its mailService member. It receives
                    // a new MailerController, a view name, a view path, the model and the captured
                    // context, and returns the rendered HTML.
                    EmailServerManager.MailService mailService = new EmailServerManager.MailService();
                    mail.From = new MailAddress("noreply@facturacion.example", documento.Empresa.RazonSocial);
                    // An empty stored address throws ArgumentException here; the outer catch
                    // returns false before anything is rendered or sent.
                    mail.To.Add(correo);
                    mail.Subject = "Se ha generado una nueva factura";
                    // The template reads the document's sequence number and the upper-cased
                    // company name. For example, RazonSocial "Agro Sur" becomes "AGRO SUR";
                    // ToUpper uses the current culture.
                    model.NroFactura = documento.Secuencial;
                    model.Proveedor = empresa.RazonSocial.ToUpper();
                    mail.Body = mailService.mailService.RenderViewToString(new ZalviDex.Controllers.MailerController(), "BillSendedTemplate",
                        "~/Views/EmailTemplates/BillSendedTemplate.cshtml", model, context);
                    // The fixed support note is appended after the rendered HTML, so it always
                    // comes last in the body.
                    mail.Body += "\n\n\nNota: Este es un correo automático, favor dirigir sus inquietudes a: soporte@facturacion.example";
                    mail.IsBodyHtml = true;
					// Swallowed per file: a missing or locked file leaves the mail with fewer
					// attachments instead of failing. The PDF step below runs regardless of the
					// outcome here.
					try
					{
						mail.Attachments.Add(new System.Net.Mail.Attachment(@"C:\PruebasFacturacion\documentosautorizados\" + documento.ClaveAccesoXML + ".xml"));
					}
					catch (Exception es)
					{
					}
					try
					{
						mail.Attachments.Add(new System.Net.Mail.Attachment(@"C:\PruebasFacturacion\pdf\" + documento.ClaveAccesoXML + ".pdf"));
					}
					catch (Exception es)
					{
					}
					// Same SMTP setup as every other mail method in this class except
					// EnvioCorreoPrueba: appSettings host and port, an explicit account, and SSL.
					using (SmtpClient smtp = new SmtpClient(System.Configuration.ConfigurationManager.AppSettings["SmtpHost"], int.Parse(System.Configuration.ConfigurationManager.AppSettings["SmtpPort"])))
                    {
                        smtp.UseDefaultCredentials = false;
                        smtp.Credentials = new System.Net.NetworkCredential("noreply@facturacion.example", "<smtp-app-password>");
                        smtp.EnableSsl = true;
                        await smtp.SendMailAsync(mail);
                        // Runs only after the send completed without throwing, so a failed send
                        // leaves tracked changes unsaved. If SaveChanges itself throws, the method
                        // still returns false even though the mail has already gone out.
                        _context.SaveChanges();
                    }                        
                }
                return true;
            }
            catch (System.Exception es)
            {
                return false;
            }
        }
        /// <summary>
        /// Sends the reimbursement-invoice mail to up to three recipients at once: the persona's
        /// Correo, the caller's correo and the persona's Correo2, each added only if non-empty.
        /// Failures are logged with the full exception.
        /// </summary>
        public async Task<bool> EnviarCorreoReembolsoAsync(Int64 IdDocumentoCabecera, string correo)
        {
            try
            {
                DocumentoFacturaReembolsoCabecera documento = _context.DocumentoFacturaReembolsoCabeceras.FirstOrDefault(c => c.IdDocumentoFacturaReembolsoCabecera == IdDocumentoCabecera);
                Empresa empresa = _context.Empresas.FirstOrDefault(c => c.IdEmpresa == documento.IdEmpresa);
                // The names are shifted here: correo2 holds the persona's first address, correo3
                // its second, and correo is the parameter.
                string correo2 = documento?.Persona?.Correo ?? "";
                string correo3 = documento?.Persona?.Correo2 ?? "";
                using (MailMessage mail = new MailMessage())
                using (mail.Attachments)
                {
                    EmailEnvioFacturaViewModel model = new EmailEnvioFacturaViewModel();
                    System.Web.HttpContext context = System.Web.HttpContext.Current;
                    EmailServerManager.MailService mailService = new EmailServerManager.MailService();
                    mail.From = new MailAddress("noreply@facturacion.example", documento.Empresa.RazonSocial);
                    // Because each address is added only when non-empty, an empty one never
                    // throws. If all three are empty, the To list stays empty and SendMailAsync
                    // throws InvalidOperationException, which is logged and returned as false. For
                    // example, if only the persona's Correo is set, the mail has one recipient.
                    if (!string.IsNullOrEmpty(correo2))
                    {
                        mail.To.Add(correo2);
                    }
                    // Added second, so the caller's address follows the persona's first address in
                    // the To header. An address equal to one already present is added again, not
                    // merged.
                    if (!string.IsNullOrEmpty(correo))
                    {
                        mail.To.Add(correo);
                    }
                    if (!string.IsNullOrEmpty(correo3))
                    {
                        mail.To.Add(correo3);
                    }
                    mail.Subject = "Se ha generado una nueva factura de reembolso";
                    // The reimbursement document's Secuencial fills the invoice model's number
                    // field, and the same invoice template is rendered.
                    model.NroFactura = documento.Secuencial;
                    model.Proveedor = empresa.RazonSocial.ToUpper();
                    mail.Body = mailService.mailService.RenderViewToString(new ZalviDex.Controllers.MailerController(), "BillSendedTemplate",
                        "~/Views/EmailTemplates/BillSendedTemplate.cshtml", model, context);
                    mail.Body += "\n\n\nNota: Este es un correo automático, favor dirigir sus inquietudes a: soporte@facturacion.example";
                    mail.IsBodyHtml = true;
					try
					{
						// Reads from the same top-level authorized and pdf folders as ordinary
						// invoices, keyed by the reimbursement document's access key, with no
						// per-company subfolder.
						mail.Attachments.Add(new System.Net.Mail.Attachment(@"C:\PruebasFacturacion\documentosautorizados\" + documento.ClaveAccesoXML + ".xml"));
					}
					catch (Exception es)
					{
					}
					try
					{
						mail.Attachments.Add(new System.Net.Mail.Attachment(@"C:\PruebasFacturacion\pdf\" + documento.ClaveAccesoXML + ".pdf"));
					}
					catch (Exception es)
					{
					}
					using (SmtpClient smtp = new SmtpClient(System.Configuration.ConfigurationManager.AppSettings["SmtpHost"], int.Parse(System.Configuration.ConfigurationManager.AppSettings["SmtpPort"])))
                    {
                        smtp.UseDefaultCredentials = false;
                        smtp.Credentials = new System.Net.NetworkCredential("noreply@facturacion.example", "<smtp-app-password>");
                        smtp.EnableSsl = true;
                        await smtp.SendMailAsync(mail);
                        // As in the invoice methods, the context is saved only after a successful
                        // send.
                        _context.SaveChanges();
                    }                        
                }
                return true;
            }
            catch (System.Exception es)
            {
                // Logging the exception object lets NLog record its type and stack trace; the
                // caller sees only false.
                _logger.Error(es);
                return false;
            }
        }

        /// <summary>
        /// Sends the same reimbursement mail, but only to the caller-supplied address; the subject
        /// wording differs slightly from EnviarCorreoReembolsoAsync. A null or empty address makes
        /// To.Add throw, which is logged and returned as false.
        /// </summary>
        public async Task<bool> EnviarReembolsoCorreoAsync(Int64 IdDocumentoFacturaReembolsoCabecera, string correo)
        {
            try
            {
                DocumentoFacturaReembolsoCabecera documento = _context.DocumentoFacturaReembolsoCabeceras.FirstOrDefault(c => c.IdDocumentoFacturaReembolsoCabecera == IdDocumentoFacturaReembolsoCabecera);
                Empresa empresa = _context.Empresas.FirstOrDefault(c => c.IdEmpresa == documento.IdEmpresa);
                string correo2 = correo ?? "";
                using (MailMessage mail = new MailMessage())
                using (mail.Attachments)
                {
                    EmailEnvioFacturaViewModel model = new EmailEnvioFacturaViewModel();
                    System.Web.HttpContext context = System.Web.HttpContext.Current;
                    EmailServerManager.MailService mailService = new EmailServerManager.MailService();
                    mail.From = new MailAddress("noreply@facturacion.example", documento.Empresa.RazonSocial);
                    // MailAddressCollection.Add parses its string as a comma-separated list, so a
                    // caller string holding several addresses separated by commas yields one
                    // recipient per entry.
                    mail.To.Add(correo2);
                    mail.Subject = "Se ha generado una nueva factura reembolso";
                    model.NroFactura = documento.Secuencial;
                    model.Proveedor = empresa.RazonSocial.ToUpper();
                    mail.Body = mailService.mailService.RenderViewToString(new ZalviDex.Controllers.MailerController(), "BillSendedTemplate",
                        "~/Views/EmailTemplates/BillSendedTemplate.cshtml", model, context);
                    mail.Body += "\n\n\nNota: Este es un correo automático, favor dirigir sus inquietudes a: soporte@facturacion.example";
                    mail.IsBodyHtml = true;
					try
					{
						// Same shared-folder layout and per-file tolerance as the invoice methods.
						mail.Attachments.Add(new System.Net.Mail.Attachment(@"C:\PruebasFacturacion\documentosautorizados\" + documento.ClaveAccesoXML + ".xml"));
					}
					catch (Exception es)
					{
					}
					try
					{
						mail.Attachments.Add(new System.Net.Mail.Attachment(@"C:\PruebasFacturacion\pdf\" + documento.ClaveAccesoXML + ".pdf"));
					}
					catch (Exception es)
					{
					}
					using (SmtpClient smtp = new SmtpClient(System.Configuration.ConfigurationManager.AppSettings["SmtpHost"], int.Parse(System.Configuration.ConfigurationManager.AppSettings["SmtpPort"])))
                    {
                        smtp.UseDefaultCredentials = false;
                        smtp.Credentials = new System.Net.NetworkCredential("noreply@facturacion.example", "<smtp-app-password>");
                        smtp.EnableSsl = true;
                        await smtp.SendMailAsync(mail);
                        _context.SaveChanges();
                    }
                }
                return true;
            }
            catch (System.Exception es)
            {
                _logger.Error(es);
                return false;
            }
        }
        /// <summary>
        /// Resends an invoice to an address chosen by the caller instead of the customer's stored
        /// one. The template, attachments, send and save are otherwise the same as
        /// EnviarCorreoAsync(id), but errors are logged here.
        /// </summary>
        public async Task<bool> EnviarCorreoAsync(Int64 IdDocumentoCabecera, string correo)
        {
            try
            {
                DocumentoCabecera documento = _context.DocumentoCabecera.FirstOrDefault(c => c.IdDocumentoCabecera == IdDocumentoCabecera);
                Empresa empresa = _context.Empresas.FirstOrDefault(c => c.IdEmpresa == documento.IdEmpresa);
                // A null address becomes "", which To.Add rejects, so a null or empty address
                // always ends in a logged false.
                string correo2 = correo ?? "";
                using (MailMessage mail = new MailMessage())
                using (mail.Attachments)
                {
                    EmailEnvioFacturaViewModel model = new EmailEnvioFacturaViewModel();
                    System.Web.HttpContext context = System.Web.HttpContext.Current;
                    EmailServerManager.MailService mailService = new EmailServerManager.MailService();
                    mail.From = new MailAddress("noreply@facturacion.example", documento.Empresa.RazonSocial);
                    mail.To.Add(correo2);
                    mail.Subject = "Se ha generado una nueva factura";
                    model.NroFactura = documento.Secuencial;
                    model.Proveedor = empresa.RazonSocial.ToUpper();
                    mail.Body = mailService.mailService.RenderViewToString(new ZalviDex.Controllers.MailerController(), "BillSendedTemplate",
                        "~/Views/EmailTemplates/BillSendedTemplate.cshtml", model, context);
                    mail.Body += "\n\n\nNota: Este es un correo automático, favor dirigir sus inquietudes a: soporte@facturacion.example";
                    mail.IsBodyHtml = true;
					try
					{
						// A missing file is skipped silently here, even though this method logs
						// other errors.
						mail.Attachments.Add(new System.Net.Mail.Attachment(@"C:\PruebasFacturacion\documentosautorizados\" + documento.ClaveAccesoXML + ".xml"));
					}
					catch (Exception es)
					{
					}
					try
					{
						mail.Attachments.Add(new System.Net.Mail.Attachment(@"C:\PruebasFacturacion\pdf\" + documento.ClaveAccesoXML + ".pdf"));
					}
					catch (Exception es)
					{
					}
					using (SmtpClient smtp = new SmtpClient(System.Configuration.ConfigurationManager.AppSettings["SmtpHost"], int.Parse(System.Configuration.ConfigurationManager.AppSettings["SmtpPort"])))
                    {
                        smtp.UseDefaultCredentials = false;
                        smtp.Credentials = new System.Net.NetworkCredential("noreply@facturacion.example", "<smtp-app-password>");
                        smtp.EnableSsl = true;
                        await smtp.SendMailAsync(mail);
                        _context.SaveChanges();
                    }
                }
                return true;
            }
            catch (System.Exception es)
            {
                _logger.Error(es);
                return false;
            }
        }

        /// <summary>
        /// Sends mail for a stored purchase-document text row. The number and supplier name come
        /// from the row's infoTributaria_ fields rather than from Empresa, and the XML attachment
        /// path is read from a field on the row.
        /// </summary>
        public async Task<bool> EnviarCorreoFacturaCompraCabeceraTextosAsync(Int64 IdFacturaCompraCabeceraTexto, string correo)
        {
            try
            {
                // The row's Empresa navigation is needed below for the sender display name, so a
                // missing row fails there and returns a logged false.
                FacturaCompraCabeceraTexto documento = _context.FacturaCompraCabeceraTextos.FirstOrDefault(c => c.IdFacturaCompraCabeceraTexto == IdFacturaCompraCabeceraTexto);
                Empresa empresa = _context.Empresas.FirstOrDefault(c => c.IdEmpresa == documento.IdEmpresa);
                string correo2 = correo ?? "";
                using (MailMessage mail = new MailMessage())
                using (mail.Attachments)
                {
                    EmailEnvioFacturaViewModel model = new EmailEnvioFacturaViewModel();
                    System.Web.HttpContext context = System.Web.HttpContext.Current;
                    EmailServerManager.MailService mailService = new EmailServerManager.MailService();
                    mail.From = new MailAddress("noreply@facturacion.example", documento.Empresa.RazonSocial);
                    mail.To.Add(correo2);
                    mail.Subject = "Se ha generado una nueva factura";
                    model.NroFactura = documento.infoTributaria_secuencial;
                    // The supplier is the issuer named inside the document
                    // (infoTributaria_razonSocial), upper-cased. documento.Empresa is used only
                    // for the sender display name.
                    model.Proveedor = documento.infoTributaria_razonSocial.ToUpper();
                    mail.Body = mailService.mailService.RenderViewToString(new ZalviDex.Controllers.MailerController(), "BillSendedTemplate",
                        "~/Views/EmailTemplates/BillSendedTemplate.cshtml", model, context);
                    mail.Body += "\n\n\nNota: Este es un correo automático, favor dirigir sus inquietudes a: soporte@facturacion.example";
                    mail.IsBodyHtml = true;
					try
					{
						// The XML path is read from UsuarioEliminacion with every backslash turned
						// into a forward slash, so C:\a\b.xml becomes C:/a/b.xml. A null field
						// throws inside this try and only drops the attachment.
						mail.Attachments.Add(new System.Net.Mail.Attachment(documento.UsuarioEliminacion.Replace(@"\", "/")));
					}
					catch (Exception es)
					{
					}
					try
					{
						// The PDF is looked up in the shared pdf folder by the row's
						// infoTributaria_claveAcceso.
						mail.Attachments.Add(new System.Net.Mail.Attachment(@"C:\PruebasFacturacion\pdf\" + documento.infoTributaria_claveAcceso + ".pdf"));
					}
					catch (Exception es)
					{
					}
					using (SmtpClient smtp = new SmtpClient(System.Configuration.ConfigurationManager.AppSettings["SmtpHost"], int.Parse(System.Configuration.ConfigurationManager.AppSettings["SmtpPort"])))
                    {
                        smtp.UseDefaultCredentials = false;
                        smtp.Credentials = new System.Net.NetworkCredential("noreply@facturacion.example", "<smtp-app-password>");
                        smtp.EnableSsl = true;
                        await smtp.SendMailAsync(mail);
                        // Saves after a successful send, as the invoice methods do.
                        _context.SaveChanges();
                    }
                }
                return true;
            }
            catch (System.Exception es)
            {
                _logger.Error(es);
                return false;
            }
        }

        /// <summary>
        /// Sends the customer invoice mail for callers that may run outside a request. It
        /// temporarily installs a usable HttpContext as HttpContext.Current for the render, then
        /// restores the previous value before attaching files and sending. Errors return false
        /// without logging.
        /// </summary>
        public async Task<bool> EnviarCorreoConContextoAsync(Int64 IdDocumentoCabecera, HttpContext CurrentHttpContext)
        {
            try
            {
                DocumentoCabecera documento = _context.DocumentoCabecera.FirstOrDefault(c => c.IdDocumentoCabecera == IdDocumentoCabecera);
                Empresa empresa = _context.Empresas.FirstOrDefault(c => c.IdEmpresa == documento.IdEmpresa);
                string correo = documento?.Persona?.Correo ?? "";
                string correo2 = documento?.Persona?.Correo2 ?? "";
                using (MailMessage mail = new MailMessage())
                using (mail.Attachments)
                {
                    EmailEnvioFacturaViewModel model = new EmailEnvioFacturaViewModel();
                   
                    // The ambient context at entry is kept so it can be put back after rendering.
                    System.Web.HttpContext anterior = System.Web.HttpContext.Current;
                    // With no context passed in, the current one is reused. If there is none, a
                    // stub is built from a request with an empty file path and a response writing
                    // into a StringWriter, so rendering always receives a non-null context.
                    if (CurrentHttpContext == null)
                    {
                        HttpContext context = anterior ?? new HttpContext(new HttpRequest(String.Empty, "http://localhost:8081", String.Empty), new HttpResponse(new System.IO.StringWriter()));
                        CurrentHttpContext = context;
                        
                    }
                    // Installing the chosen context as Current makes it the ambient context during
                    // rendering as well as the argument; context2 is that same object.
                    System.Web.HttpContext.Current = CurrentHttpContext;
                    System.Web.HttpContext context2 = System.Web.HttpContext.Current;
                    EmailServerManager.MailService mailService = new EmailServerManager.MailService();
                    mail.From = new MailAddress("noreply@facturacion.example", documento.Empresa.RazonSocial);
                    // The customer's primary address, as in EnviarCorreoAsync(id); an empty one
                    // throws before the context is swapped back, because the swap happens later.
                    mail.To.Add(correo);
                    mail.Subject = "Se ha generado una nueva factura";
                    model.NroFactura = documento.Secuencial;
                    model.Proveedor = empresa.RazonSocial.ToUpper();
                    mail.Body = mailService.mailService.RenderViewToString(new ZalviDex.Controllers.MailerController(), "BillSendedTemplate",
                        "~/Views/EmailTemplates/BillSendedTemplate.cshtml", model, context2);
                    // Restored right after rendering and before the await below, so the rest of
                    // this method and the caller see the original value again.
                    System.Web.HttpContext.Current = anterior;
                    mail.Body += "\n\n\nNota: Este es un correo automático, favor dirigir sus inquietudes a: soporte@facturacion.example";
                    mail.IsBodyHtml = true;
					try
					{
						mail.Attachments.Add(new System.Net.Mail.Attachment(@"C:\PruebasFacturacion\documentosautorizados\" + documento.ClaveAccesoXML + ".xml"));
					}
					catch (Exception es)
					{
					}
					try
					{
						// The file layout matches EnviarCorreoAsync(id): shared folders keyed by
						// the access key.
						mail.Attachments.Add(new System.Net.Mail.Attachment(@"C:\PruebasFacturacion\pdf\" + documento.ClaveAccesoXML + ".pdf"));
					}
					catch (Exception es)
					{
					}
					using (SmtpClient smtp = new SmtpClient(System.Configuration.ConfigurationManager.AppSettings["SmtpHost"], int.Parse(System.Configuration.ConfigurationManager.AppSettings["SmtpPort"])))
                    {
                        smtp.UseDefaultCredentials = false;
                        smtp.Credentials = new System.Net.NetworkCredential("noreply@facturacion.example", "<smtp-app-password>");
                        smtp.EnableSsl = true;
                        await smtp.SendMailAsync(mail);
                        _context.SaveChanges();
                    }
                }
                return true;
            }
            catch (System.Exception es)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends a proforma rather than an invoice to a caller-given address, using the proforma
        /// template and a single PDF attachment. An attachment failure is logged, but the mail is
        /// still sent.
        /// </summary>
        public async Task<bool> EnviarCorreoClienteAsync(Int64 IdProformaCabecera, string correo)
        {
            try
            {
                ProformaCabecera documento = _context.ProformaCabeceras.FirstOrDefault(c => c.IdProformaCabecera == IdProformaCabecera);
                Empresa empresa = _context.Empresas.FirstOrDefault(c => c.IdEmpresa == documento.IdEmpresa);
                string correo2 = correo ?? "";
                using (MailMessage mail = new MailMessage())
                using (mail.Attachments)
                {
                    EmailEnvioFacturaViewModel model = new EmailEnvioFacturaViewModel();
                    System.Web.HttpContext context = System.Web.HttpContext.Current;
                    EmailServerManager.MailService mailService = new EmailServerManager.MailService();
                    mail.From = new MailAddress("noreply@facturacion.example", documento.Empresa.RazonSocial);
                    mail.To.Add(correo2);
                    mail.Subject = "Se ha generado una nueva proforma";
                    // The shared invoice model is reused; NroFactura carries the proforma's
                    // sequence number.
                    model.NroFactura = documento.Secuencial;
                    model.Proveedor = empresa.RazonSocial.ToUpper();
                    mail.Body = mailService.mailService.RenderViewToString(new ZalviDex.Controllers.MailerController(), "ProformaTemplate",
                        "~/Views/EmailTemplates/ProformaTemplate.cshtml", model, context);
                    mail.Body += "\n\n\nNota: Este es un correo automático, favor dirigir sus inquietudes a: soporte@facturacion.example";
                    mail.IsBodyHtml = true;
					try
					{
						// The path is Proforma\<Ruc>\Proforma_<Secuencial>.pdf under the billing
						// root. For example, Ruc 123 and Secuencial 45 give
						// Proforma\123\Proforma_45.pdf.
						mail.Attachments.Add(new System.Net.Mail.Attachment(@"C:\PruebasFacturacion\Proforma\" + documento.Empresa.Ruc + @"\Proforma_" + documento.Secuencial + ".pdf"));
					}
					catch (Exception es)
					{
						// Logs the message and stack trace, then continues, so the mail goes out
						// without the PDF.
						_logger.Error("Error al procesar el reporte: StackTrace " + es.StackTrace + " Message: " + es.Message);
					}
					using (SmtpClient smtp = new SmtpClient(System.Configuration.ConfigurationManager.AppSettings["SmtpHost"], int.Parse(System.Configuration.ConfigurationManager.AppSettings["SmtpPort"])))
                    {
                        smtp.UseDefaultCredentials = false;
                        smtp.Credentials = new System.Net.NetworkCredential("noreply@facturacion.example", "<smtp-app-password>");
                        smtp.EnableSsl = true;
                        await smtp.SendMailAsync(mail);
                        _context.SaveChanges();
                    }
                }
                return true;
            }
            catch (System.Exception es)
            {
                return false;
            }
        }
        /// <summary>
        /// Sends the purchase-settlement mail to the issuing company's own primary address
        /// (empresa.Correo), not to a customer. Files come from the company's LC subfolders.
        /// </summary>
        public async Task<bool> EnviarCorreoLiquidacionCompra(Int64 IdDocumentoCabeceraLiquidacion)
        {
            try
            {
                DocumentoCabeceraLiquidacion documento = _context.DocumentoCabeceraLiquidaciones.FirstOrDefault(c => c.IdDocumentoCabeceraLiquidacion == IdDocumentoCabeceraLiquidacion);
                Empresa empresa = _context.Empresas.FirstOrDefault(c => c.IdEmpresa == documento.IdEmpresa);
                // The recipient comes from the Empresa row. An empty company address makes To.Add
                // throw, and the method returns false.
                string correo = empresa.Correo ?? "";
                string correo2 = empresa.Correo2 ?? "";
                using (MailMessage mail = new MailMessage())
                using (mail.Attachments)
                {
                    EmailEnvioFacturaViewModel model = new EmailEnvioFacturaViewModel();
                    System.Web.HttpContext context = System.Web.HttpContext.Current;
                    EmailServerManager.MailService mailService = new EmailServerManager.MailService();
                    mail.From = new MailAddress("noreply@facturacion.example", documento.Empresa.RazonSocial);
                    mail.To.Add(correo);
                    mail.Subject = "Se ha generado una nueva Liquidación de Compra";
                    model.NroFactura = documento.Secuencial;
                    model.Proveedor = documento.Empresa.RazonSocial.ToUpper();
                    mail.Body = mailService.mailService.RenderViewToString(new ZalviDex.Controllers.MailerController(), "BillSendedTemplate",
                        "~/Views/EmailTemplates/LiquidacionCompraTemplate.cshtml", model, context);
                    mail.Body += "\n\n\nNota: Este es un correo automático, favor dirigir sus inquietudes a: soporte@facturacion.example";
                    mail.IsBodyHtml = true;
					try
					{
						// Per-company layout: <root>\<Ruc>\LC\documentosautorizados\<key>.xml and
						// <root>\<Ruc>\LC\pdf\<key>.pdf. For example, Ruc 123 and key K give
						// 123\LC\pdf\K.pdf. The Ruc is used as stored, without trimming.
						mail.Attachments.Add(new System.Net.Mail.Attachment(@"C:\PruebasFacturacion\" + documento.Empresa.Ruc + @"\LC\documentosautorizados\" + documento.ClaveAccesoXML + ".xml"));
					}
					catch (Exception es)
					{
					}
					try
					{
						mail.Attachments.Add(new System.Net.Mail.Attachment(@"C:\PruebasFacturacion\" + documento.Empresa.Ruc + @"\LC\pdf\" + documento.ClaveAccesoXML + ".pdf"));
					}
					catch (Exception es)
					{
					}
					using (SmtpClient smtp = new SmtpClient(System.Configuration.ConfigurationManager.AppSettings["SmtpHost"], int.Parse(System.Configuration.ConfigurationManager.AppSettings["SmtpPort"])))
                    {
                        smtp.UseDefaultCredentials = false;
                        smtp.Credentials = new System.Net.NetworkCredential("noreply@facturacion.example", "<smtp-app-password>");
                        smtp.EnableSsl = true;
                        await smtp.SendMailAsync(mail);
                        // Saves only after the send succeeds.
                        _context.SaveChanges();
                    }                        
                }
                return true;
            }
            catch (System.Exception es)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends the same settlement mail to a caller-given address. Company data is reached only
        /// through documento.Empresa, with no separate Empresa query.
        /// </summary>
        public async Task<bool> EnviarCorreoLiquidacionCompra(Int64 IdDocumentoCabeceraLiquidacion, string correo)
        {
            try
            {
                DocumentoCabeceraLiquidacion documento = _context.DocumentoCabeceraLiquidaciones.FirstOrDefault(c => c.IdDocumentoCabeceraLiquidacion == IdDocumentoCabeceraLiquidacion);                
                // A null address becomes "", which makes To.Add throw; the method then returns
                // false without logging.
                string correo2 = correo ?? "";
                using (MailMessage mail = new MailMessage())
                using (mail.Attachments)
                {
                    EmailEnvioFacturaViewModel model = new EmailEnvioFacturaViewModel();
                    System.Web.HttpContext context = System.Web.HttpContext.Current;
                    EmailServerManager.MailService mailService = new EmailServerManager.MailService();
                    mail.From = new MailAddress("noreply@facturacion.example", documento.Empresa.RazonSocial);
                    mail.To.Add(correo2);
                    mail.Subject = "Se ha generado una nueva Liquidación de Compra";
                    model.NroFactura = documento.Secuencial;
                    model.Proveedor = documento.Empresa.RazonSocial.ToUpper();
                    mail.Body = mailService.mailService.RenderViewToString(new ZalviDex.Controllers.MailerController(), "BillSendedTemplate",
                        "~/Views/EmailTemplates/LiquidacionCompraTemplate.cshtml", model, context);
                    mail.Body += "\n\n\nNota: Este es un correo automático, favor dirigir sus inquietudes a: soporte@facturacion.example";
                    mail.IsBodyHtml = true;
					try
					{
						mail.Attachments.Add(new System.Net.Mail.Attachment(@"C:\PruebasFacturacion\" + documento.Empresa.Ruc + @"\LC\documentosautorizados\" + documento.ClaveAccesoXML + ".xml"));
					}
					catch (Exception es)
					{
					}
					try
					{
						mail.Attachments.Add(new System.Net.Mail.Attachment(@"C:\PruebasFacturacion\" + documento.Empresa.Ruc + @"\LC\pdf\" + documento.ClaveAccesoXML + ".pdf"));
					}
					catch (Exception es)
					{
					}
					using (SmtpClient smtp = new SmtpClient(System.Configuration.ConfigurationManager.AppSettings["SmtpHost"], int.Parse(System.Configuration.ConfigurationManager.AppSettings["SmtpPort"])))
                    {
                        smtp.UseDefaultCredentials = false;
                        smtp.Credentials = new System.Net.NetworkCredential("noreply@facturacion.example", "<smtp-app-password>");
                        smtp.EnableSsl = true;
                        await smtp.SendMailAsync(mail);
                        _context.SaveChanges();
                    }
                }
                return true;
            }
            catch (System.Exception es)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends an invoice mail to the issuing company's own primary address. The supplier name in
        /// the template is the receiving company (EmpresaReceptora), and the files come from the
        /// shared top-level folders.
        /// </summary>
        public async Task<bool> EnviarCorreOrdenFacturacionDocAsync(Int64 IdDocumentoCabecera)
        {
            try
            {
                DocumentoCabecera documento = _context.DocumentoCabecera.FirstOrDefault(c => c.IdDocumentoCabecera == IdDocumentoCabecera);
                Empresa empresa = _context.Empresas.FirstOrDefault(c => c.IdEmpresa == documento.IdEmpresa);                
                // Both addresses are read from the company, and only the first becomes the
                // recipient; an empty one yields false.
                string correo = empresa.Correo ?? "";
                string correo2 = empresa.Correo2 ?? "";
                using (MailMessage mail = new MailMessage())
                using (mail.Attachments)
                {
                    EmailEnvioFacturaViewModel model = new EmailEnvioFacturaViewModel();
                    System.Web.HttpContext context = System.Web.HttpContext.Current;
                    EmailServerManager.MailService mailService = new EmailServerManager.MailService();
                    mail.From = new MailAddress("noreply@facturacion.example", documento.Empresa.RazonSocial);
                    mail.To.Add(correo);
                    mail.Subject = "Se ha generado una nueva factura";
                    model.NroFactura = documento.Secuencial;
                    // EmpresaReceptora must be present; if it is null, this line throws and the
                    // method returns false.
                    model.Proveedor = documento.EmpresaReceptora.RazonSocial.ToUpper();
                    mail.Body = mailService.mailService.RenderViewToString(new ZalviDex.Controllers.MailerController(), "BillSendedTemplate",
                        "~/Views/EmailTemplates/BillSendedTemplate.cshtml", model, context);
                    mail.Body += "\n\n\nNota: Este es un correo automático, favor dirigir sus inquietudes a: soporte@facturacion.example";
                    mail.IsBodyHtml = true;
					try
					{
						mail.Attachments.Add(new System.Net.Mail.Attachment(@"C:\PruebasFacturacion\documentosautorizados\" + documento.ClaveAccesoXML + ".xml"));
					}
					catch (Exception es)
					{
					}
					try
					{
						mail.Attachments.Add(new System.Net.Mail.Attachment(@"C:\PruebasFacturacion\pdf\" + documento.ClaveAccesoXML + ".pdf"));
					}
					catch (Exception es)
					{
					}
					using (SmtpClient smtp = new SmtpClient(System.Configuration.ConfigurationManager.AppSettings["SmtpHost"], int.Parse(System.Configuration.ConfigurationManager.AppSettings["SmtpPort"])))
                    {
                        smtp.UseDefaultCredentials = false;
                        smtp.Credentials = new System.Net.NetworkCredential("noreply@facturacion.example", "<smtp-app-password>");
                        smtp.EnableSsl = true;
                        await smtp.SendMailAsync(mail);
                        _context.SaveChanges();
                    }                       
                }
                return true;
            }
            catch (System.Exception es)
            {
                return false;
            }
        }
        /// <summary>
        /// Sends the credit-note mail to the customer's primary address using the credit-note
        /// template. Files come from &lt;Ruc&gt;\NC\, using the Ruc of the separately queried
        /// empresa.
        /// </summary>
        public async Task<bool> EnviarCorreoNotaCreditoAsync(Int64 IdNotaCreditoCabecera)
        {
            try
            {
                NotaCreditoCabecera documento = _context.NotaCreditoCabeceras.FirstOrDefault(c => c.IdNotaCreditoCabecera == IdNotaCreditoCabecera);
                Empresa empresa = _context.Empresas.FirstOrDefault(c => c.IdEmpresa == documento.IdEmpresa);
                string correo = documento?.Persona?.Correo ?? "";
                string correo2 = documento?.Persona?.Correo2 ?? "";
                using (MailMessage mail = new MailMessage())
                using (mail.Attachments)
                {
                    EmailEnvioFacturaViewModel model = new EmailEnvioFacturaViewModel();
                    System.Web.HttpContext context = System.Web.HttpContext.Current;
                    EmailServerManager.MailService mailService = new EmailServerManager.MailService();
                    mail.From = new MailAddress("noreply@facturacion.example", documento.Empresa.RazonSocial);
                    mail.To.Add(correo);
                    mail.Subject = "Se ha generado una nueva Nota de Crédito";
                    model.NroFactura = documento.Secuencial;
                    model.Proveedor = empresa.RazonSocial.ToUpper();
                    mail.Body = mailService.mailService.RenderViewToString(new ZalviDex.Controllers.MailerController(), "NotaCreditoTemplate",
                        "~/Views/EmailTemplates/NotaCreditoTemplate.cshtml", model, context);
                    mail.Body += "\n\n\nNota: Este es un correo automático, favor dirigir sus inquietudes a: soporte@facturacion.example";
                    mail.IsBodyHtml = true;
					try
					{
						// The NC paths use empresa.Ruc from the separate query. For example, Ruc
						// 123 and key K give 123\NC\documentosautorizados\K.xml and
						// 123\NC\pdf\K.pdf.
						mail.Attachments.Add(new System.Net.Mail.Attachment(@"C:\PruebasFacturacion\" + empresa.Ruc + @"\NC\documentosautorizados\" + documento.ClaveAccesoXML + ".xml"));
					}
					catch (Exception es)
					{
					}
					try
					{
						mail.Attachments.Add(new System.Net.Mail.Attachment(@"C:\PruebasFacturacion\" + empresa.Ruc + @"\NC\pdf\" + documento.ClaveAccesoXML + ".pdf"));
					}
					catch (Exception es)
					{
					}
					using (SmtpClient smtp = new SmtpClient(System.Configuration.ConfigurationManager.AppSettings["SmtpHost"], int.Parse(System.Configuration.ConfigurationManager.AppSettings["SmtpPort"])))
                    {
                        smtp.UseDefaultCredentials = false;
                        smtp.Credentials = new System.Net.NetworkCredential("noreply@facturacion.example", "<smtp-app-password>");
                        smtp.EnableSsl = true;
                        await smtp.SendMailAsync(mail);
                        // Saved after a successful send.
                        _context.SaveChanges();
                    }
                }
                return true;
            }
            catch (System.Exception es)
            {
                return false;
            }
        }
        /// <summary>
        /// Sends the credit note to a caller-given address; the template, files and save are the
        /// same as the one-argument overload.
        /// </summary>
        public async Task<bool> EnviarCorreoNotaCreditoAsync(Int64 IdNotaCreditoCabecera, string correo)
        {
            try
            {
                NotaCreditoCabecera documento = _context.NotaCreditoCabeceras.FirstOrDefault(c => c.IdNotaCreditoCabecera == IdNotaCreditoCabecera);
                Empresa empresa = _context.Empresas.FirstOrDefault(c => c.IdEmpresa == documento.IdEmpresa);
                // A null or empty address leads to ArgumentException from To.Add and a false
                // result.
                string correo2 = correo ?? "";
                using (MailMessage mail = new MailMessage())
                using (mail.Attachments)
                {
                    EmailEnvioFacturaViewModel model = new EmailEnvioFacturaViewModel();
                    System.Web.HttpContext context = System.Web.HttpContext.Current;
                    EmailServerManager.MailService mailService = new EmailServerManager.MailService();
                    mail.From = new MailAddress("noreply@facturacion.example", documento.Empresa.RazonSocial);
                    mail.To.Add(correo2);
                    mail.Subject = "Se ha generado una nueva Nota de Crédito";
                    model.NroFactura = documento.Secuencial;
                    model.Proveedor = empresa.RazonSocial.ToUpper();
                    mail.Body = mailService.mailService.RenderViewToString(new ZalviDex.Controllers.MailerController(), "NotaCreditoTemplate",
                        "~/Views/EmailTemplates/NotaCreditoTemplate.cshtml", model, context);
                    mail.Body += "\n\n\nNota: Este es un correo automático, favor dirigir sus inquietudes a: soporte@facturacion.example";
                    mail.IsBodyHtml = true;
					try
					{
						mail.Attachments.Add(new System.Net.Mail.Attachment(@"C:\PruebasFacturacion\" + empresa.Ruc + @"\NC\documentosautorizados\" + documento.ClaveAccesoXML + ".xml"));
					}
					catch (Exception es)
					{
					}
					try
					{
						mail.Attachments.Add(new System.Net.Mail.Attachment(@"C:\PruebasFacturacion\" + empresa.Ruc + @"\NC\pdf\" + documento.ClaveAccesoXML + ".pdf"));
					}
					catch (Exception es)
					{
					}
					using (SmtpClient smtp = new SmtpClient(System.Configuration.ConfigurationManager.AppSettings["SmtpHost"], int.Parse(System.Configuration.ConfigurationManager.AppSettings["SmtpPort"])))
                    {
                        smtp.UseDefaultCredentials = false;
                        smtp.Credentials = new System.Net.NetworkCredential("noreply@facturacion.example", "<smtp-app-password>");
                        smtp.EnableSsl = true;
                        await smtp.SendMailAsync(mail);
                        _context.SaveChanges();
                    }
                }
                return true;
            }
            catch (System.Exception es)
            {
                return false;
            }
        }
        /// <summary>
        /// Sends the withholding mail to the issuing company's own primary address, with files from
        /// &lt;Ruc&gt;\RT\. No SaveChanges follows the send, unlike most mail methods here.
        /// </summary>
        public async Task<bool> EnviarCorreoRetencion(Int64 IdDocumentoCabeceraRetencion)
        {
            try
            {
                DocumentoCabeceraRetencion documento = _context.DocumentoCabeceraRetenciones.FirstOrDefault(c => c.IdDocumentoCabeceraRetencion == IdDocumentoCabeceraRetencion);
                Empresa empresa = _context.Empresas.FirstOrDefault(c => c.IdEmpresa == documento.IdEmpresa);
                // A company with no primary address makes To.Add throw and the method return
                // false.
                string correo = empresa.Correo ?? "";
                string correo2 = empresa.Correo2 ?? "";
                using (MailMessage mail = new MailMessage())
                using (mail.Attachments)
                {
                    EmailEnvioFacturaViewModel model = new EmailEnvioFacturaViewModel();
                    System.Web.HttpContext context = System.Web.HttpContext.Current;
                    EmailServerManager.MailService mailService = new EmailServerManager.MailService();
                    mail.From = new MailAddress("noreply@facturacion.example", documento.Empresa.RazonSocial);
                    mail.To.Add(correo);
                    mail.Subject = "Se ha generado una nueva Retención";
                    model.NroFactura = documento.Secuencial;
                    model.Proveedor = documento.Empresa.RazonSocial.ToUpper();
                    mail.Body = mailService.mailService.RenderViewToString(new ZalviDex.Controllers.MailerController(), "BillSendedTemplate",
                        "~/Views/EmailTemplates/RetencionTemplate.cshtml", model, context);
                    mail.Body += "\n\n\nNota: Este es un correo automático, favor dirigir sus inquietudes a: soporte@facturacion.example";
                    mail.IsBodyHtml = true;
					try
					{
						// Layout: <root>\<Ruc>\RT\documentosautorizados\<key>.xml, with the PDF in
						// the matching RT\pdf folder.
						mail.Attachments.Add(new System.Net.Mail.Attachment(@"C:\PruebasFacturacion\" + documento.Empresa.Ruc + @"\RT\documentosautorizados\" + documento.ClaveAccesoXML + ".xml"));
					}
					catch (Exception es)
					{
					}
					try
					{
						mail.Attachments.Add(new System.Net.Mail.Attachment(@"C:\PruebasFacturacion\" + documento.Empresa.Ruc + @"\RT\pdf\" + documento.ClaveAccesoXML + ".pdf"));
					}
					catch (Exception es)
					{
					}
					using (SmtpClient smtp = new SmtpClient(System.Configuration.ConfigurationManager.AppSettings["SmtpHost"], int.Parse(System.Configuration.ConfigurationManager.AppSettings["SmtpPort"])))
                    {
                        smtp.UseDefaultCredentials = false;
                        smtp.Credentials = new System.Net.NetworkCredential("noreply@facturacion.example", "<smtp-app-password>");
                        smtp.EnableSsl = true;
                        await smtp.SendMailAsync(mail);
                    }                        
                }
                return true;
            }
            catch (System.Exception es)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends mail for a stored purchase-document text row to a caller-given address. Unlike
        /// EnviarCorreoFacturaCompraCabeceraTextosAsync, the supplier name is passed unchanged, the
        /// XML path from UsuarioEliminacion is used as stored, the PDF is keyed by
        /// numeroAutorizacion, and nothing is saved afterwards.
        /// </summary>
        public async Task<bool> EnviarCorreoBandejaElectronica(Int64 IdFacturaCompraCabeceraTexto, string correo)
        {
            try
            {                
                FacturaCompraCabeceraTexto documento = _context.FacturaCompraCabeceraTextos.FirstOrDefault(c => c.IdFacturaCompraCabeceraTexto == IdFacturaCompraCabeceraTexto);
                string correo2 = correo ?? "";
                using (MailMessage mail = new MailMessage())
                using (mail.Attachments)
                {
                    EmailEnvioFacturaViewModel model = new EmailEnvioFacturaViewModel();
                    System.Web.HttpContext context = System.Web.HttpContext.Current;
                    EmailServerManager.MailService mailService = new EmailServerManager.MailService();
                    mail.From = new MailAddress("noreply@facturacion.example", documento.Empresa.RazonSocial);
                    mail.To.Add(correo2);
                    mail.Subject = "Se le ha generado un nuevo documento electronico";                    
                    model.NroFactura = documento.infoTributaria_secuencial;
                    // Not upper-cased, so the template shows the issuer name exactly as stored.
                    model.Proveedor = documento.infoTributaria_razonSocial;
                    mail.Body = mailService.mailService.RenderViewToString(new ZalviDex.Controllers.MailerController(), "BillSendedTemplate",
                        "~/Views/EmailTemplates/FacturaCompraCabeceraTextosTemplate.cshtml", model, context);
                    mail.Body += "\n\n\nNota: Este es un correo automático, favor dirigir sus inquietudes a: soporte@facturacion.example";
                    mail.IsBodyHtml = true;
					try
					{
						// The stored path is used verbatim, backslashes included. A null or
						// missing path drops only the XML.
						mail.Attachments.Add(new System.Net.Mail.Attachment(documento.UsuarioEliminacion));
					}
					catch (Exception es)
					{
					}
					try
					{
						// The PDF name comes from numeroAutorizacion rather than from an
						// access-key field.
						mail.Attachments.Add(new System.Net.Mail.Attachment(@"C:\PruebasFacturacion\pdf\" + documento.numeroAutorizacion + ".pdf"));
					}
					catch (Exception es)
					{
					}
					using (SmtpClient smtp = new SmtpClient(System.Configuration.ConfigurationManager.AppSettings["SmtpHost"], int.Parse(System.Configuration.ConfigurationManager.AppSettings["SmtpPort"])))
                    {
                        smtp.UseDefaultCredentials = false;
                        smtp.Credentials = new System.Net.NetworkCredential("noreply@facturacion.example", "<smtp-app-password>");
                        smtp.EnableSsl = true;
                        await smtp.SendMailAsync(mail);
                    }
                }
                return true;
            }
            catch (System.Exception es)
            {
                return false;
            }
        }
        /// <summary>
        /// Sends the withholding mail to a caller-given address; there is no separate Empresa query
        /// and no SaveChanges.
        /// </summary>
        public async Task<bool> EnviarCorreoRetencion(Int64 IdDocumentoCabeceraRetencion, string correo)
        {
            try
            {
                DocumentoCabeceraRetencion documento = _context.DocumentoCabeceraRetenciones.FirstOrDefault(c => c.IdDocumentoCabeceraRetencion == IdDocumentoCabeceraRetencion);                
                // A null address becomes "", so To.Add throws and the method returns false.
                string correo2 = correo ?? "";
                using (MailMessage mail = new MailMessage())
                using (mail.Attachments)
                {
                    EmailEnvioFacturaViewModel model = new EmailEnvioFacturaViewModel();
                    System.Web.HttpContext context = System.Web.HttpContext.Current;
                    EmailServerManager.MailService mailService = new EmailServerManager.MailService();
                    mail.From = new MailAddress("noreply@facturacion.example", documento.Empresa.RazonSocial);
                    mail.To.Add(correo2);
                    mail.Subject = "Se ha generado una nueva Retención";
                    model.NroFactura = documento.Secuencial;
                    model.Proveedor = documento.Empresa.RazonSocial.ToUpper();
                    mail.Body = mailService.mailService.RenderViewToString(new ZalviDex.Controllers.MailerController(), "BillSendedTemplate",
                        "~/Views/EmailTemplates/RetencionTemplate.cshtml", model, context);
                    mail.Body += "\n\n\nNota: Este es un correo automático, favor dirigir sus inquietudes a: soporte@facturacion.example";
                    mail.IsBodyHtml = true;
					try
					{
						mail.Attachments.Add(new System.Net.Mail.Attachment(@"C:\PruebasFacturacion\" + documento.Empresa.Ruc + @"\RT\documentosautorizados\" + documento.ClaveAccesoXML + ".xml"));
					}
					catch (Exception es)
					{
					}
					try
					{
						mail.Attachments.Add(new System.Net.Mail.Attachment(@"C:\PruebasFacturacion\" + documento.Empresa.Ruc + @"\RT\pdf\" + documento.ClaveAccesoXML + ".pdf"));
					}
					catch (Exception es)
					{
					}
					using (SmtpClient smtp = new SmtpClient(System.Configuration.ConfigurationManager.AppSettings["SmtpHost"], int.Parse(System.Configuration.ConfigurationManager.AppSettings["SmtpPort"])))
                    {
                        smtp.UseDefaultCredentials = false;
                        smtp.Credentials = new System.Net.NetworkCredential("noreply@facturacion.example", "<smtp-app-password>");
                        smtp.EnableSsl = true;
                        await smtp.SendMailAsync(mail);
                    }
                }
                return true;
            }
            catch (System.Exception es)
            {
                return false;
            }
        }
        /// <summary>
        /// Sends the remission-guide mail. The recipient Persona is queried explicitly by IdPersona
        /// rather than read through a navigation property, and files come from &lt;Ruc&gt;\GR\.
        /// </summary>
        public async Task<bool> EnviarCorreoGuiaRemision(Int64 IdDocumentoaGuiRemisionCabecera)
        {
            try
            {
                DocumentoGuiaRemisionCabecera documento = _context.DocumentoGuiaRemisionCabeceras.FirstOrDefault(c => c.IdDocumentoaGuiRemisionCabecera == IdDocumentoaGuiRemisionCabecera);
                // If no Persona matches, persona is null and reading its Correo throws, so the
                // method returns false.
                Persona persona = _context.Personas.FirstOrDefault(c => c.IdPersona == documento.IdPersona);
                string correo = persona.Correo ?? "";
                string correo2 = persona.Correo2 ?? "";
                using (MailMessage mail = new MailMessage())
                using (mail.Attachments)
                {
                    EmailEnvioFacturaViewModel model = new EmailEnvioFacturaViewModel();
                    System.Web.HttpContext context = System.Web.HttpContext.Current;
                    EmailServerManager.MailService mailService = new EmailServerManager.MailService();
                    mail.From = new MailAddress("noreply@facturacion.example", documento.Empresa.RazonSocial);
                    mail.To.Add(correo);
                    mail.Subject = "Se ha generado una nueva Guía de Remisión";
                    model.NroFactura = documento.Secuencial;
                    model.Proveedor = documento.Empresa.RazonSocial.ToUpper();
                    mail.Body = mailService.mailService.RenderViewToString(new ZalviDex.Controllers.MailerController(), "GuiaRemisionTemplate",
                        "~/Views/EmailTemplates/GuiaRemisionTemplate.cshtml", model, context);
                    mail.Body += "\n\n\nNota: Este es un correo automático, favor dirigir sus inquietudes a: soporte@facturacion.example";
                    mail.IsBodyHtml = true;
					try
					{
						// Layout: <root>\<Ruc>\GR\documentosautorizados\<key>.xml and
						// <root>\<Ruc>\GR\pdf\<key>.pdf.
						mail.Attachments.Add(new System.Net.Mail.Attachment(@"C:\PruebasFacturacion\" + documento.Empresa.Ruc + @"\GR\documentosautorizados\" + documento.ClaveAccesoXML + ".xml"));
					}
					catch (Exception es)
					{
					}
					try
					{
						mail.Attachments.Add(new System.Net.Mail.Attachment(@"C:\PruebasFacturacion\" + documento.Empresa.Ruc + @"\GR\pdf\" + documento.ClaveAccesoXML + ".pdf"));
					}
					catch (Exception es)
					{
					}
					using (SmtpClient smtp = new SmtpClient(System.Configuration.ConfigurationManager.AppSettings["SmtpHost"], int.Parse(System.Configuration.ConfigurationManager.AppSettings["SmtpPort"])))
                    {
                        smtp.UseDefaultCredentials = false;
                        smtp.Credentials = new System.Net.NetworkCredential("noreply@facturacion.example", "<smtp-app-password>");
                        smtp.EnableSsl = true;
                        await smtp.SendMailAsync(mail);
                        // Saved after a successful send.
                        _context.SaveChanges();
                    }
                }
                return true;
            }
            catch (System.Exception es)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends the remission guide to a caller-given address; the template, files and save are
        /// the same as the one-argument overload.
        /// </summary>
        public async Task<bool> EnviarCorreoGuiaRemision(Int64 IdDocumentoaGuiRemisionCabecera, string correo)
        {
            try
            {
                DocumentoGuiaRemisionCabecera documento = _context.DocumentoGuiaRemisionCabeceras.FirstOrDefault(c => c.IdDocumentoaGuiRemisionCabecera == IdDocumentoaGuiRemisionCabecera);
                Persona persona = _context.Personas.FirstOrDefault(c => c.IdPersona == documento.IdPersona);
                // A null or empty address makes To.Add throw and the method return false.
                string correo2 = correo ?? "";
                using (MailMessage mail = new MailMessage())
                using (mail.Attachments)
                {
                    EmailEnvioFacturaViewModel model = new EmailEnvioFacturaViewModel();
                    System.Web.HttpContext context = System.Web.HttpContext.Current;
                    EmailServerManager.MailService mailService = new EmailServerManager.MailService();
                    mail.From = new MailAddress("noreply@facturacion.example", documento.Empresa.RazonSocial);
                    mail.To.Add(correo2);
                    mail.Subject = "Se ha generado una nueva Guía de Remisión";
                    model.NroFactura = documento.Secuencial;
                    model.Proveedor = documento.Empresa.RazonSocial.ToUpper();
                    mail.Body = mailService.mailService.RenderViewToString(new ZalviDex.Controllers.MailerController(), "GuiaRemisionTemplate",
                        "~/Views/EmailTemplates/GuiaRemisionTemplate.cshtml", model, context);
                    mail.Body += "\n\n\nNota: Este es un correo automático, favor dirigir sus inquietudes a: soporte@facturacion.example";
                    mail.IsBodyHtml = true;
					try
					{
						mail.Attachments.Add(new System.Net.Mail.Attachment(@"C:\PruebasFacturacion\" + documento.Empresa.Ruc + @"\GR\documentosautorizados\" + documento.ClaveAccesoXML + ".xml"));
					}
					catch (Exception es)
					{
					}
					try
					{
						mail.Attachments.Add(new System.Net.Mail.Attachment(@"C:\PruebasFacturacion\" + documento.Empresa.Ruc + @"\GR\pdf\" + documento.ClaveAccesoXML + ".pdf"));
					}
					catch (Exception es)
					{
					}
					using (SmtpClient smtp = new SmtpClient(System.Configuration.ConfigurationManager.AppSettings["SmtpHost"], int.Parse(System.Configuration.ConfigurationManager.AppSettings["SmtpPort"])))
                    {
                        smtp.UseDefaultCredentials = false;
                        smtp.Credentials = new System.Net.NetworkCredential("noreply@facturacion.example", "<smtp-app-password>");
                        smtp.EnableSsl = true;
                        await smtp.SendMailAsync(mail);
                        _context.SaveChanges();
                    }
                }
                return true;
            }
            catch (System.Exception es)
            {
                return false;
            }
        }


        /// <summary>
        /// Streams an invoice's authorized XML to the current HTTP response as a download. The
        /// method contains no await, so it runs synchronously and returns an already completed
        /// Task.
        /// </summary>
        public async Task<bool> DescargarXMLAsync(Int64 IdDocumentoCabecera)
        {
            try
            {
			
                // A missing header leaves documento null, and the next access to ClaveAccesoXML
                // throws, giving false.
                DocumentoCabecera documento = _context.DocumentoCabecera.FirstOrDefault(c => c.IdDocumentoCabecera == IdDocumentoCabecera);

                string carpetaDownload;
                carpetaDownload = @"C:\PruebasFacturacion\documentosautorizados\";
                string FILE_NAME = documento.ClaveAccesoXML + ".xml";

                string LOCAL_FILE = null;

                // Requires a live request. Outside one, HttpContext.Current is null, this line
                // throws and the method returns false.
                HttpResponse objClientD = HttpContext.Current.Response;

                LOCAL_FILE = carpetaDownload + FILE_NAME;
                // Content-Disposition attachment makes the browser save the file under its
                // access-key name, for example K.xml, instead of displaying it.
                objClientD.AppendHeader("Content-Disposition", "attachment; filename=" + FILE_NAME);
                // Passing true reads the whole file into memory before writing it. A missing file
                // throws here and yields false, after the header has already been appended.
                objClientD.WriteFile(LOCAL_FILE, true);
                return true;

            }
            catch (System.Exception es)
            {
                return false;
            }
        }

        /// <summary>
        /// Same as DescargarXMLAsync, but for the PDF in the pdf folder, sent as &lt;key&gt;.pdf.
        /// </summary>
        public async Task<bool> DescargarPdfAsync(Int64 IdDocumentoCabecera)
        {
            try
            {
                DocumentoCabecera documento = _context.DocumentoCabecera.FirstOrDefault(c => c.IdDocumentoCabecera == IdDocumentoCabecera);

                string carpetaDownload;
                carpetaDownload = @"C:\PruebasFacturacion\pdf\";
                string FILE_NAME = documento.ClaveAccesoXML + ".pdf";

                string LOCAL_FILE = null;

                HttpResponse objClientD = HttpContext.Current.Response;

                LOCAL_FILE = carpetaDownload + FILE_NAME;
                // The header is added before WriteFile, so it precedes the body in the response.
                objClientD.AppendHeader("Content-Disposition", "attachment; filename=" + FILE_NAME);
                objClientD.WriteFile(LOCAL_FILE, true);
                return true;

            }
            catch (System.Exception es)
            {
                return false;
            }
        }

        /// <summary>
        /// Synchronous test that sends a plain-text message through its own fixed server and
        /// account rather than the appSettings ones. It never returns false: success returns true
        /// and any failure propagates to the caller.
        /// </summary>
        public bool EnvioCorreoPrueba(string CorreoRecepcion)
        {
            bool enviarCorreo = true;

            SmtpClient Servidor = new SmtpClient();

            NetworkCredential Credenciales = new NetworkCredential("facturacion@agencia.example", "<smtp-password>");
            MailMessage Correo = new MailMessage();
            MailAddress mailFROM;
            MailAddress mailTO;
            mailFROM = new MailAddress("facturacion@agencia.example");
            // Built before the try. An empty or malformed address throws here (ArgumentException
            // or FormatException) straight to the caller.
            mailTO = new MailAddress(CorreoRecepcion);

            try
            {
                Servidor.Host = "mail.agencia.example";
                Servidor.Port = 587;
                Servidor.EnableSsl = true;
                Servidor.UseDefaultCredentials = false;
                Servidor.Credentials = Credenciales;
                // Network delivery sends through the configured host instead of writing to a
                // pickup directory.
                Servidor.DeliveryMethod = SmtpDeliveryMethod.Network;
                // SmtpClient.Timeout is in milliseconds, so 50000 allows 50 seconds for the
                // synchronous Send.
                Servidor.Timeout = 50000;
                Correo.From = mailFROM;
                Correo.To.Add(mailTO);
                Correo.IsBodyHtml = false;
                Correo.Subject = "Prueba Envio Cabecera";

                Correo.Body = "Prueba envio Body";
                Servidor.Send(Correo);
            }
            catch (Exception)
            {
                // Rethrows with the original stack trace; callers must handle SMTP errors
                // themselves.
                throw;
            }
            // Reached only when Send returned normally, so the result is always true.
            return enviarCorreo;
        }

        /// <summary>
        /// La nota de débito autorizada, con su XML autorizado y su RIDE, al correo del cliente (el de la nota, o el de la
        /// persona) o al correo escrito. Lee los archivos donde los escriben FacNotaDebitoClass y NotaDebitoController.GenerarRideNc.
        /// </summary>
        public async Task<bool> EnviarCorreoNotaDebitoAsync(Int64 IdNotaDebitoCabecera, string correo = null)
        {
            try
            {
                // Captured first, before the query and the await, so the render gets the context
                // of the calling request.
                System.Web.HttpContext context = System.Web.HttpContext.Current;
                // Empresa and Persona are eager-loaded in the same query, so the folder path,
                // sender name and fallback recipient need no further queries.
                NotaDebitoCabecera documento = _context.NotaDebitoCabeceras.Include("Empresa").Include("Persona").FirstOrDefault(c => c.IdNotaDebitoCabecera == IdNotaDebitoCabecera);
                // Recipient order: the caller's correo if it is not blank, else the document's
                // Info2Email, else the persona's Correo. For example, correo "  " with a null
                // Info2Email falls through to the persona's address; Persona is touched only in
                // that last case.
                string destino = string.IsNullOrWhiteSpace(correo) ? (documento.Info2Email ?? documento.Persona.Correo) : correo;
                // Trimming keeps padding in the stored RUC out of the folder path, so "123 "
                // becomes 123\ND\...
                string ruc = documento.Empresa.Ruc.Trim();
                using (MailMessage mail = new MailMessage())
                {
                    EmailEnvioFacturaViewModel model = new EmailEnvioFacturaViewModel { NroFactura = documento.Secuencial, Proveedor = documento.Empresa.RazonSocial.ToUpper() };
                    mail.From = new MailAddress("noreply@facturacion.example", documento.Empresa.RazonSocial);
                    // A null or empty destination throws here, which is logged and returned as
                    // false.
                    mail.To.Add(destino);
                    mail.Subject = "Se ha generado una nueva Nota de Débito";
                    mail.Body = new EmailServerManager.MailService().mailService.RenderViewToString(new ZalviDex.Controllers.MailerController(), "NotaDebitoTemplate",
                        "~/Views/EmailTemplates/NotaDebitoTemplate.cshtml", model, context);
                    mail.Body += "\n\n\nNota: Este es un correo automático, favor dirigir sus inquietudes a: soporte@facturacion.example";
                    mail.IsBodyHtml = true;
                    // Copias en memoria: el RIDE se vuelve a escribir al descargarlo, y Mono no suelta el archivo adjunto a tiempo.
                    mail.Attachments.Add(new System.Net.Mail.Attachment(new MemoryStream(File.ReadAllBytes(@"C:\PruebasFacturacion\" + ruc + @"\ND\documentosautorizados\" + documento.ClaveAccesoXML + ".xml")), documento.ClaveAccesoXML + ".xml"));
                    // The PDF path is built with Path.Combine plus a literal backslash; for
                    // example, Ruc 123 and key K give ...\123\ND\pdf\K.pdf. Neither file read is
                    // guarded, so a missing XML or PDF aborts before sending and is logged.
                    mail.Attachments.Add(new System.Net.Mail.Attachment(new MemoryStream(File.ReadAllBytes(Path.Combine(@"C:\PruebasFacturacion", ruc, "ND", "pdf") + "\\" + documento.ClaveAccesoXML + ".pdf")), documento.ClaveAccesoXML + ".pdf"));
                    using (SmtpClient smtp = new SmtpClient(System.Configuration.ConfigurationManager.AppSettings["SmtpHost"], int.Parse(System.Configuration.ConfigurationManager.AppSettings["SmtpPort"])))
                    {
                        smtp.UseDefaultCredentials = false;
                        smtp.Credentials = new System.Net.NetworkCredential("noreply@facturacion.example", "<smtp-app-password>");
                        smtp.EnableSsl = true;
                        // No SaveChanges follows, so nothing tracked by the context is persisted
                        // by this method.
                        await smtp.SendMailAsync(mail);
                    }
                }
                return true;
            }
            catch (System.Exception es)
            {
                // Logs only the id and the exception message, not the stack trace.
                _logger.Error("EnviarCorreoNotaDebitoAsync " + IdNotaDebitoCabecera + ": " + es.Message);
                return false;
            }
        }
    }
}
